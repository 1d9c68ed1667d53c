/*
 * Runs a fixed-size tray window that finds a local game installation, shows its status, pairs the
 * PC with a cloud service, uploads snapshots exported by the addon and keeps the addon updated.
 * The constructor builds the UI and wires its events. Shown then starts a 3-second timer for
 * CheckForNewSnapshot and a 15-minute timer for CheckForUpdatesAsync. Snapshots go from
 * FindSavedVariablesFile through ParseSavedVariablesSnapshot to UploadSnapshotAsync. Addon updates
 * go through UpdateAddonSafelyAsync: hash check, ZIP check, staging, backup, then install with
 * rollback. Settings are reloaded from a JSON file at each use, not held in a field.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZALTEREL.Companion;

public partial class Form1 : Form
{
    /// <summary>
    /// Theme colours shared by the constructor and the status methods. Good, Muted and OrangeRed
    /// also encode state, so each refresh sets the label colour together with its text.
    /// </summary>
    private readonly Color Bg = Color.FromArgb(18, 18, 20);
    private readonly Color PanelBg = Color.FromArgb(28, 28, 31);
    private readonly Color Gold = Color.FromArgb(210, 168, 74);
    private readonly Color Muted = Color.FromArgb(165, 165, 170);
    private readonly Color Good = Color.FromArgb(95, 190, 120);

    /// <summary>
    /// Assigned near the end of the constructor. Lambdas created earlier, such as the tray Exit
    /// item and the update button handler, read it only when they run, and by then it is set.
    /// </summary>
    private readonly NotifyIcon trayIcon;

    /// <summary>
    /// Each status label's Text holds the bullet, the padded name and the value in one string.
    /// Refresh methods replace the whole Text with literal strings whose spacing is written by
    /// hand, not produced by MakeStatus.
    /// </summary>
    private readonly Label wowStatus;
    private readonly Label cloudStatus;
    private readonly Label addonStatus;
    private readonly Label syncStatus;
    private readonly CheckBox startWithWindows;
    /// <summary>
    /// Snapshot polling period in milliseconds. The same tick also retries an addon update that was
    /// deferred while the game was running.
    /// </summary>
    private readonly System.Windows.Forms.Timer snapshotTimer = new()
    {
        Interval = 3000
    };
    /// <summary>
    /// 900000 ms is 15 minutes between background update checks.
    /// </summary>
    private readonly System.Windows.Forms.Timer updateTimer = new()
    {
        Interval = 900000
    };
    /// <summary>
    /// Re-entry guard for CheckForUpdatesAsync. Timer ticks and await continuations run on the UI
    /// thread, so a plain bool is enough to tell whether an earlier check is still between awaits.
    /// The Check for Updates button does not consult it.
    /// </summary>
    private bool updateCheckInProgress;
    /// <summary>
    /// Set by CheckForUpdatesAsync only when the last check returned DeferredWowRunning. The
    /// snapshot tick reads it to start a new check once the game has closed.
    /// </summary>
    private bool addonUpdateDeferred;
    /// <summary>
    /// Id of the last snapshot that uploaded successfully. It lives only in memory, so after a
    /// restart the snapshot currently in the file is uploaded once more.
    /// </summary>
    private string? lastObservedSnapshotId;
    /// <summary>
    /// True while an upload is awaited, so a tick that overlaps a slow upload does not start a
    /// second one.
    /// </summary>
    private bool snapshotUploadInProgress;
    /// <summary>
    /// Static because the static parser reads and writes it. A successful parse does not clear it,
    /// so an error whose message matches the last one shown stays silent even after good parses in
    /// between.
    /// </summary>
    private static string? lastSnapshotParseError;

    /// <summary>
    /// One shared client for the process. Relative paths such as the pairing and snapshot endpoints
    /// resolve against BaseAddress, while an absolute download URL from the manifest is used as
    /// given.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri("https://companion-cloud.example")
    };

    /// <summary>
    /// The constructor overrides the designer's size and title, builds every control in code with
    /// absolute pixel positions, reconciles the startup setting, creates the tray icon, and leaves
    /// network work to the Shown handler.
    /// </summary>
    public Form1()
    {
        // Runs first because it creates the components container that Dispose releases.
        InitializeComponent();

        // Uses the icon embedded in the running executable, or the stock application icon when
        // none can be extracted.
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)
            ?? SystemIcons.Application;

        Text = "ZALTEREL Companion";
        // Equal Size, MinimumSize and MaximumSize fix the window size, because every control below
        // is placed at hard-coded coordinates that assume this size.
        Size = new Size(620, 500);
        MinimumSize = new Size(620, 500);
        MaximumSize = new Size(620, 500);
        StartPosition = FormStartPosition.CenterScreen;

        BackColor = Bg;
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10);
        MaximizeBox = false;

        // Removes anything the designer added, so the control tree contains only what this
        // constructor builds.
        Controls.Clear();

        Label title = new()
        {
            Text = "ZALTEREL",
            Font = new Font("Segoe UI", 26, FontStyle.Bold),
            ForeColor = Gold,
            AutoSize = true,
            Location = new Point(28, 22)
        };

        Label subtitle = new()
        {
            Text = "WoW Forever Command Center",
            Font = new Font("Segoe UI", 11),
            ForeColor = Muted,
            AutoSize = true,
            Location = new Point(31, 67)
        };

        Label badge = new()
        {
            Text = "COMPANION",
            Font = new Font("Segoe UI", 9, FontStyle.Bold),
            ForeColor = Gold,
            AutoSize = true,
            Location = new Point(486, 36)
        };

        // The panel runs from x 28 to x 576. The two half-width buttons (28 to 288 and 316 to 576)
        // and the full-width Browse button use the same edges.
        Panel statusPanel = new()
        {
            Location = new Point(28, 105),
            Size = new Size(548, 220),
            BackColor = PanelBg
        };

        Label systemTitle = new()
        {
            Text = "SYSTEM STATUS",
            Font = new Font("Segoe UI", 9, FontStyle.Bold),
            ForeColor = Gold,
            AutoSize = true,
            Location = new Point(20, 18)
        };

        // Rows sit 40 pixels apart (55, 95, 135, 175) inside the 220-pixel panel, under the
        // section title at y 18.
        wowStatus = MakeStatus("WoW Forever", "Detecting...", 55);
        cloudStatus = MakeStatus("ZALTEREL Cloud", "Checking...", 95);
        addonStatus = MakeStatus("ZALTEREL Addon", "Checking...", 135);
        syncStatus = MakeStatus("Last Sync", "Waiting for data", 175);

        // The cloud label doubles as the pairing button. PairCompanion is async void, so the click
        // returns at once and the pairing flow continues on its own.
        cloudStatus.Cursor = Cursors.Hand;
        cloudStatus.Click += (_, _) => PairCompanion();

        statusPanel.Controls.Add(systemTitle);
        statusPanel.Controls.Add(wowStatus);
        statusPanel.Controls.Add(cloudStatus);
        statusPanel.Controls.Add(addonStatus);
        statusPanel.Controls.Add(syncStatus);

        // Full width at y 400, below the row of two 260-pixel buttons at y 350.
        Button browseButton =
            MakeButton("Browse WoW Folder", 28, 400, 548);

        browseButton.Click += async (_, _) =>
        {
            using FolderBrowserDialog dialog = new()
            {
                Description =
                    "Select your WoW Forever installation folder.",
                UseDescriptionForTitle = true,
                ShowNewFolderButton = false
            };

            // The saved path is loaded only to preselect it in the dialog, and only if it still
            // passes IsValidWowRoot.
            CompanionConfig config = LoadCompanionConfig();

            if (IsValidWowRoot(config.WowPath))
            {
                dialog.SelectedPath = config.WowPath!;
            }

            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            // Trailing backslashes are stripped so the saved path matches the trimmed form
            // DetectWow returns; for example, "D:\Games\Client\" is stored as "D:\Games\Client".
            string selected = dialog.SelectedPath.TrimEnd('\\');

            // A folder is accepted only when it has WTF, Interface and Interface\AddOns, the same
            // test DetectWow applies to configured and scanned paths.
            if (!IsValidWowRoot(selected))
            {
                MessageBox.Show(
                    "That folder does not appear to be a valid WoW installation.\n\n" +
                    "ZALTEREL needs a folder containing:\n" +
                    "• WTF\n" +
                    "• Interface\n" +
                    "• Interface\\AddOns",
                    "Invalid WoW Folder",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                return;
            }

            // The config is saved before the refreshes because RefreshLocalStatus calls DetectWow,
            // which reads the path back from the config file, not from this object.
            config.WowPath = selected;

            SaveCompanionConfig(config);
            RefreshLocalStatus();
            await RefreshCloudStatusAsync();

            MessageBox.Show(
                $"WoW Forever installation saved:\n\n{selected}",
                "ZALTEREL Companion",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        };

        Button commandCenterButton =
            MakeButton("Open Command Center", 28, 350, 260);

        // Starts the page through the shell, so the default browser handles the URL.
        commandCenterButton.Click += (_, _) =>
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://companion-cloud.example/app.html",
                UseShellExecute = true
            });
        };

        Button updateButton =
            MakeButton("Check for Updates", 316, 350, 260);

        // The button's manual update path runs the same sequence as CheckForUpdatesAsync but
        // reports every outcome in a message box. It does not set addonUpdateDeferred and does not
        // refresh the status labels after an install.
        updateButton.Click += async (_, _) =>
        {
            // Disabled for the whole run so repeated clicks cannot start overlapping updates. The
            // finally block restores it on every exit path.
            updateButton.Enabled = false;
            updateButton.Text = "Checking...";

            try
            {
                // A fresh coordinator and logger are created for each click, so no state carries
                // over between checks.
                ZalterelSelfUpdateCoordinator selfUpdateCoordinator =
                    new(new ZalterelLogger());

                // The updater executable is expected in the same folder as the running
                // application.
                string companionUpdaterPath =
                    Path.Combine(
                        AppContext.BaseDirectory,
                        "ZALTEREL.Updater.exe");

                // When the coordinator reports true, the companion stops here and exits. When it
                // reports false, the addon check below runs.
                if (await selfUpdateCoordinator.CheckAndPrepareUpdateAsync(
                        "https://companion-cloud.example/api/addon/manifest",
                        companionUpdaterPath))
                {
                    updateButton.Text = "Updating Companion...";
                    // The tray icon is hidden before exiting so no stale icon stays in the
                    // notification area.
                    trayIcon.Visible = false;
                    // The return skips the addon check; the finally block still resets the button.
                    Application.Exit();
                    return;
                }

                // This request is separate from the coordinator's, so the addon section is read
                // from a second download of the manifest.
                UpdateManifest? manifest =
                    await GetUpdateManifestAsync();

                if (manifest is null)
                {
                    MessageBox.Show(
                        "ZALTEREL could not retrieve the update manifest.",
                        "ZALTEREL Companion",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    return;
                }

                string? wowPath = DetectWow();

                // installedVersion is null when no game folder or no .toc file is found. It can
                // also be DetectAddonVersion's placeholder text, which will not equal a manifest
                // version, so that case goes on to install.
                string? installedVersion =
                    wowPath is null
                        ? null
                        : DetectAddonVersion(wowPath);

                updateButton.Text = "Verifying...";

                AddonUpdateOutcome result =
                    await UpdateAddonSafelyAsync(
                        manifest,
                        wowPath,
                        installedVersion);

                // Each of the eleven AddonUpdateResult values has its own case. UpToDate reports
                // PreviousVersion, which at that point equals the manifest version.
                switch (result.Result)
                {
                    case AddonUpdateResult.UpToDate:
                        MessageBox.Show(
                            "ZALTEREL Addon is already up to date.\n\n" +
                            $"Version: {result.PreviousVersion}",
                            "ZALTEREL Companion",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                        break;

                    case AddonUpdateResult.Installed:
                        // A null PreviousVersion means no .toc was found, so this was a fresh
                        // install and no backup exists to report.
                        if (result.PreviousVersion is null)
                        {
                            MessageBox.Show(
                                "ZALTEREL Addon installed successfully.\n\n" +
                                $"Version: {result.NewVersion}",
                                "ZALTEREL Companion",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                        }
                        else
                        {
                            MessageBox.Show(
                                $"ZALTEREL Addon updated successfully.\n\n" +
                                $"Previous version: {result.PreviousVersion}\n" +
                                $"New version: {result.NewVersion}\n\n" +
                                $"Backup: {result.BackupPath}",
                                "ZALTEREL Companion",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                        }
                        break;

                    case AddonUpdateResult.DeferredWowRunning:
                        MessageBox.Show(
                            "ZALTEREL Addon update is ready, but WoW Forever is currently running.\n\n" +
                            "Close WoW before the addon can be updated.",
                            "ZALTEREL Companion",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                        break;

                    case AddonUpdateResult.WowNotFound:
                        MessageBox.Show(
                            "ZALTEREL could not locate a valid WoW Forever installation.\n\n" +
                            "Use Browse WoW Folder to select your installation.",
                            "ZALTEREL Companion",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        break;

                    case AddonUpdateResult.ManifestInvalid:
                        MessageBox.Show(
                            "The ZALTEREL update manifest is missing required addon information.",
                            "ZALTEREL Companion",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        break;

                    case AddonUpdateResult.DownloadVerificationFailed:
                        MessageBox.Show(
                            "ZALTEREL downloaded the addon package, but SHA-256 verification failed.",
                            "ZALTEREL Companion",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                        break;

                    case AddonUpdateResult.PackageInvalid:
                        MessageBox.Show(
                            "ZALTEREL verified the package hash, but the addon ZIP structure is invalid.",
                            "ZALTEREL Companion",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                        break;

                    case AddonUpdateResult.StagingFailed:
                        MessageBox.Show(
                            "ZALTEREL verified the addon package, but could not safely stage and validate the extracted addon.",
                            "ZALTEREL Companion",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                        break;

                    case AddonUpdateResult.BackupFailed:
                        MessageBox.Show(
                            "ZALTEREL verified and staged the addon package, but could not create a backup of the existing addon.\n\n" +
                            "The update was stopped and the existing addon was left untouched.",
                            "ZALTEREL Companion",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                        break;

                    case AddonUpdateResult.InstallFailedRolledBack:
                        MessageBox.Show(
                            "ZALTEREL could not complete the addon update.\n\n" +
                            "The previous addon installation was restored from the backup.",
                            "ZALTEREL Companion",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        break;

                    case AddonUpdateResult.InstallFailedRollbackFailed:
                        MessageBox.Show(
                            "ZALTEREL could not complete the addon update, and automatic rollback could not be verified.\n\n" +
                            "Do not launch WoW until the addon installation has been inspected.",
                            "ZALTEREL Companion",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                        break;
                }
            }
            finally
            {
                updateButton.Text = "Check for Updates";
                updateButton.Enabled = true;
            }
        };

        startWithWindows = new CheckBox
        {
            Text = "Start with Windows",
            ForeColor = Color.White,
            AutoSize = true,
            Location = new Point(420, 65),
            BackColor = Bg
        };

        // A null StartWithWindows means no choice was ever stored. That first run enables startup
        // and records true. Later runs write the stored choice back to the registry each launch,
        // which also rewrites the Run value with the current executable path.
        CompanionConfig startupConfig =
            LoadCompanionConfig();

        if (startupConfig.StartWithWindows == null)
        {
            startupConfig.StartWithWindows = true;

            SaveCompanionConfig(startupConfig);

            SetStartup(true);
        }
        else
        {
            SetStartup(
                startupConfig.StartWithWindows.Value);
        }

        // The checkbox shows the registry state, read after SetStartup has run. It is set before
        // CheckedChanged is subscribed, so this assignment does not fire the handler and write the
        // setting back.
        startWithWindows.Checked =
            IsStartupEnabled();

        // The registry is updated first, then the choice is saved to config so the next launch
        // re-applies it.
        startWithWindows.CheckedChanged += (_, _) =>
        {
            SetStartup(startWithWindows.Checked);

            CompanionConfig config =
                LoadCompanionConfig();

            config.StartWithWindows =
                startWithWindows.Checked;

            SaveCompanionConfig(config);
        };

        Controls.Add(title);
        Controls.Add(subtitle);
        Controls.Add(badge);
        Controls.Add(statusPanel);
        Controls.Add(commandCenterButton);
        Controls.Add(updateButton);
        Controls.Add(browseButton);
        Controls.Add(startWithWindows);

        ContextMenuStrip trayMenu = new();

        // The null! argument passes no image for the menu item while still selecting the overload
        // that takes a click handler.
        trayMenu.Items.Add(
            "Open ZALTEREL Companion",
            null!,
            (_, _) => ShowFromTray());

        trayMenu.Items.Add(
            "Open Command Center",
            null!,
            (_, _) =>
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://companion-cloud.example/app.html",
                    UseShellExecute = true
                });
            });

        trayMenu.Items.Add(
            new ToolStripSeparator());

        // Application.Exit closes the form with CloseReason.ApplicationExitCall, so the
        // FormClosing handler below does not cancel it and the process really ends.
        trayMenu.Items.Add(
            "Exit",
            null!,
            (_, _) =>
            {
                if (trayIcon != null)
                    trayIcon.Visible = false;

                Application.Exit();
            });

        trayIcon = new NotifyIcon
        {
            Icon =
                Icon.ExtractAssociatedIcon(
                    Application.ExecutablePath)
                ?? SystemIcons.Application,
            Text =
                $"ZALTEREL Companion v{Application.ProductVersion}",
            ContextMenuStrip = trayMenu,
            Visible = true
        };

        trayIcon.DoubleClick += (_, _) =>
            ShowFromTray();

        // Only a user-initiated close (title-bar button, Alt+F4) is turned into hiding to the
        // tray. Shutdown, task-manager and Application.Exit closes go ahead.
        FormClosing += (_, e) =>
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;

                Hide();

                trayIcon.ShowBalloonTip(
                    1500,
                    "ZALTEREL Companion",
                    "ZALTEREL is still running in the background.",
                    ToolTipIcon.Info);
            }
        };

        // Timers are wired here, not in the constructor, so the first ticks come only after the
        // window is visible and the first local and cloud refresh has finished.
        Shown += async (_, _) =>
        {
            RefreshLocalStatus();

            await RefreshCloudStatusAsync();

            // The snapshot check runs on every tick. The update check is attached here only as a
            // retry for a deferred update.
            snapshotTimer.Tick += async (_, _) =>
            {
                CheckForNewSnapshot();

                // The retry runs only when an update was deferred, the game is no longer running
                // and no other check is active. For example, closing the game after a deferral
                // leads to an install within about 3 seconds.
                if (addonUpdateDeferred &&
                    !IsWowRunning() &&
                    !updateCheckInProgress)
                {
                    await CheckForUpdatesAsync();
                }
            };

            snapshotTimer.Start();

            updateTimer.Tick += async (_, _) =>
            {
                await CheckForUpdatesAsync();
            };

            updateTimer.Start();
            // One immediate check at startup; after that the 15-minute timer drives it.
            await CheckForUpdatesAsync();
        };
    }

    /// <summary>
    /// {name,-18} left-aligns the name in an 18-character field so values line up; "Last Sync" (9
    /// characters) is followed by 9 padding spaces plus the separating space.
    /// </summary>
    private Label MakeStatus(string name,
        string value,
        int y)
    {
        return new Label
        {
            AutoSize = false,
            Size = new Size(505, 28),
            Location = new Point(20, y),
            ForeColor = Color.White,
            Text = $"●  {name,-18} {value}"
        };
    }

    /// <summary>
    /// Every button shares the same 42-pixel height and flat gold-bordered style. Only text,
    /// position and width vary.
    /// </summary>
    private Button MakeButton(string text,
        int x,
        int y,
        int width)
    {
        Button button = new()
        {
            Text = text,
            Location = new Point(x, y),
            Size = new Size(width, 42),
            FlatStyle = FlatStyle.Flat,
            BackColor = PanelBg,
            ForeColor = Gold,
            Cursor = Cursors.Hand
        };

        button.FlatAppearance.BorderColor = Gold;
        return button;
    }

    /// <summary>
    /// Reads only the local disk and updates the game, addon and sync labels. The cloud label is
    /// set to a placeholder that each caller in this file then replaces by awaiting
    /// RefreshCloudStatusAsync.
    /// </summary>
    private void RefreshLocalStatus()
    {
        string? wowPath = DetectWow();

        if (wowPath is null)
        {
            wowStatus.Text =
                "●  WoW Forever        Not found";

            wowStatus.ForeColor =
                Color.OrangeRed;

            addonStatus.Text =
                "●  ZALTEREL Addon         WoW installation required";

            addonStatus.ForeColor =
                Muted;
        }
        else
        {
            wowStatus.Text =
                $"●  WoW Forever        Connected — {wowPath}";

            wowStatus.ForeColor =
                Good;

            // The value can be the placeholder text for a .toc without a version line, and that
            // placeholder is still shown in green as installed.
            string? addonVersion =
                DetectAddonVersion(wowPath);

            if (addonVersion is not null)
            {
                addonStatus.Text =
                    $"●  ZALTEREL Addon         {addonVersion}";

                addonStatus.ForeColor =
                    Good;
            }
            else
            {
                addonStatus.Text =
                    "●  ZALTEREL Addon         Not installed";

                addonStatus.ForeColor =
                    Color.OrangeRed;
            }
        }

        cloudStatus.Text =
            "●  ZALTEREL Cloud         Native connection next";

        cloudStatus.ForeColor =
            Muted;

        // Sync status is resolved in order: no game, no saved-variables file, parse failure, then
        // ready with the character name.
        if (wowPath is null)
        {
            syncStatus.Text =
                "●  SavedVariables     Waiting for WoW";

            syncStatus.ForeColor =
                Muted;
            return;
        }

        string? filePath =
            FindSavedVariablesFile(wowPath);

        if (filePath is null)
        {
            syncStatus.Text =
                "●  SavedVariables     Not found";

            syncStatus.ForeColor =
                Color.OrangeRed;
            return;
        }

        // A parse failure may also show the parser's own error box before this label turns red.
        JsonDocument? snapshot =
            ParseSavedVariablesSnapshot(
                filePath);

        if (snapshot is null)
        {
            syncStatus.Text =
                "●  Snapshot           Parse failed";

            syncStatus.ForeColor =
                Color.OrangeRed;
            return;
        }

        JsonElement root = snapshot.RootElement;

        string characterName =
            "Unknown character";

        if (root.TryGetProperty(
            "character_name",
            out JsonElement characterElement))
        {
            characterName =
                characterElement.GetString()
                ?? characterName;
        }

        syncStatus.Text =
            $"●  Snapshot           {characterName} — Ready";

        syncStatus.ForeColor =
            Good;

        snapshot.Dispose();
    }

    /// <summary>
    /// Browser pairing: registers a random request token with the service, opens the approval page,
    /// then polls until the service returns device credentials or ten minutes pass. It is async
    /// void from a click, so every failure is handled inside.
    /// </summary>
    private async void PairCompanion()
    {
        CompanionConfig config = LoadCompanionConfig();

        // A non-blank DeviceToken counts as paired. Pairing again requires that token to be
        // cleared from the config file first.
        if (!string.IsNullOrWhiteSpace(config.DeviceToken))
        {
            MessageBox.Show(
                "This Companion is already paired with ZALTEREL.",
                "ZALTEREL Companion",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            return;
        }

        // Yes starts browser pairing, No switches to the code dialog, and Cancel or closing the
        // box ends without changes.
        DialogResult methodResult = MessageBox.Show(
            "ZALTEREL will open your browser so you can approve this PC.\n\n" +
            "Choose Yes to pair in your browser.\n" +
            "Choose No to enter a pairing code instead.",
            "Pair ZALTEREL Companion",
            MessageBoxButtons.YesNoCancel,
            MessageBoxIcon.Information);

        if (methodResult == DialogResult.Cancel)
        {
            return;
        }

        if (methodResult == DialogResult.No)
        {
            PairCompanionWithCode();
            return;
        }

        // Two GUIDs in "N" format give a 64-character hex token. The same value links the start
        // call to each later claim call.
        string requestToken =
            Guid.NewGuid().ToString("N") +
            Guid.NewGuid().ToString("N");

        try
        {
            using HttpResponseMessage startResponse =
                await Http.PostAsJsonAsync(
                    "/api/companion/browser-pair/start",
                    new BrowserPairStartRequest(
                        requestToken,
                        Environment.MachineName));

            if (!startResponse.IsSuccessStatusCode)
            {
                MessageBox.Show(
                    "ZALTEREL could not start browser pairing.",
                    "Pairing Failed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                return;
            }

            string startJson =
                await startResponse.Content.ReadAsStringAsync();

            using JsonDocument startResult =
                JsonDocument.Parse(startJson);

            // A response without approvalUrl is reported as invalid. A present but blank URL ends
            // the flow silently, without a message.
            if (!startResult.RootElement.TryGetProperty(
                "approvalUrl",
                out JsonElement approvalUrlElement))
            {
                MessageBox.Show(
                    "ZALTEREL returned an invalid pairing response.",
                    "Pairing Failed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                return;
            }

            string? approvalUrl =
                approvalUrlElement.GetString();

            if (string.IsNullOrWhiteSpace(approvalUrl))
            {
                return;
            }

            // The approval page opens through the shell in the default browser. The status label
            // then shows the waiting state during polling.
            Process.Start(
                new ProcessStartInfo
                {
                    FileName = approvalUrl,
                    UseShellExecute = true
                });

            cloudStatus.Text =
                "●  ZALTEREL Cloud         Waiting for approval...";

            cloudStatus.ForeColor =
                Color.Goldenrod;

            // Polls every 2 seconds until the deadline, about 300 attempts at most. The delay
            // comes first, so the first claim is sent 2 seconds after the browser opens.
            DateTime deadline = DateTime.UtcNow.AddMinutes(10);

            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(2000);

                using HttpResponseMessage claimResponse =
                    await Http.PostAsJsonAsync(
                        "/api/companion/browser-pair/claim",
                        new BrowserPairClaimRequest(requestToken));

                // Non-success statuses, a status other than "paired" and missing or blank
                // credentials all just lead to the next poll. An exception, such as a network
                // error or invalid JSON, leaves the loop through the catch block.
                if (!claimResponse.IsSuccessStatusCode)
                {
                    continue;
                }

                string claimJson =
                    await claimResponse.Content.ReadAsStringAsync();

                using JsonDocument claimResult =
                    JsonDocument.Parse(claimJson);

                JsonElement claimRoot =
                    claimResult.RootElement;

                if (!claimRoot.TryGetProperty(
                        "status",
                        out JsonElement claimStatus) ||
                    claimStatus.GetString() != "paired")
                {
                    continue;
                }

                if (!claimRoot.TryGetProperty(
                        "deviceId",
                        out JsonElement deviceIdElement) ||
                    !claimRoot.TryGetProperty(
                        "deviceToken",
                        out JsonElement deviceTokenElement))
                {
                    continue;
                }

                string? deviceId =
                    deviceIdElement.GetString();

                string? deviceToken =
                    deviceTokenElement.GetString();

                if (string.IsNullOrWhiteSpace(deviceId) ||
                    string.IsNullOrWhiteSpace(deviceToken))
                {
                    continue;
                }

                // The config object loaded at the start of the method gets the new credentials and
                // is written back whole.
                config.DeviceId = deviceId;
                config.DeviceToken = deviceToken;

                SaveCompanionConfig(config);
                await RefreshCloudStatusAsync();

                MessageBox.Show(
                    "ZALTEREL Companion paired successfully.",
                    "ZALTEREL Companion",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                return;
            }

            // Reached only when the deadline passes without a usable claim.
            await RefreshCloudStatusAsync();

            MessageBox.Show(
                "Browser pairing expired before it was approved.\n\n" +
                "Click ZALTEREL Cloud to try again.",
                "Pairing Expired",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
        catch
        {
            // The cloud label is refreshed so it no longer shows the waiting state after a
            // failure.
            await RefreshCloudStatusAsync();

            MessageBox.Show(
                "ZALTEREL could not complete browser pairing.\n\n" +
                "You can try again or use the manual pairing code.",
                "Pairing Failed",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Manual pairing: a modal dialog takes an 8-character code, exchanges it for device
    /// credentials and saves them. It rechecks the paired state because it can also be reached on
    /// its own.
    /// </summary>
    private void PairCompanionWithCode()
    {
        CompanionConfig config = LoadCompanionConfig();

        if (!string.IsNullOrWhiteSpace(config.DeviceToken))
        {
            MessageBox.Show(
                "This Companion is already paired with ZALTEREL.",
                "ZALTEREL Companion",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            return;
        }

        using Form prompt = new()
        {
            Text = "Pair ZALTEREL Companion",
            Size = new Size(390, 205),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            BackColor = Bg,
            ForeColor = Color.White
        };

        Label label = new()
        {
            Text = "Enter the pairing code from the ZALTEREL website:",
            AutoSize = true,
            ForeColor = Color.White,
            Location = new Point(20, 20)
        };

        // MaxLength 9 leaves room for the 8 code characters plus one separator, as in "ABCD-1234".
        // CharacterCasing upper-cases typed letters.
        TextBox codeBox = new()
        {
            Location = new Point(20, 55),
            Size = new Size(335, 30),
            CharacterCasing = CharacterCasing.Upper,
            MaxLength = 9,
            Font = new Font("Segoe UI", 14, FontStyle.Bold),
            TextAlign = HorizontalAlignment.Center
        };

        Button pairButton = new()
        {
            Text = "Pair Companion",
            Location = new Point(20, 105),
            Size = new Size(160, 35)
        };

        Button cancelButton = new()
        {
            Text = "Cancel",
            Location = new Point(195, 105),
            Size = new Size(160, 35),
            DialogResult = DialogResult.Cancel
        };

        prompt.Controls.Add(label);
        prompt.Controls.Add(codeBox);
        prompt.Controls.Add(pairButton);
        prompt.Controls.Add(cancelButton);
        prompt.AcceptButton = pairButton;
        prompt.CancelButton = cancelButton;

        pairButton.Click += async (_, _) =>
        {
            // Everything except A–Z and 0–9 is removed after upper-casing; for example, "
            // abcd-1234 " becomes "ABCD1234", length 8, which is accepted.
            string normalizedCode =
                Regex.Replace(
                    codeBox.Text.Trim().ToUpperInvariant(),
                    "[^A-Z0-9]",
                    "");

            if (normalizedCode.Length != 8)
            {
                MessageBox.Show(
                    "Enter the 8-character pairing code shown by ZALTEREL.",
                    "Invalid Pairing Code",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                return;
            }

            // Input is locked while the request is in flight so the code cannot change and the
            // button cannot be pressed twice.
            pairButton.Enabled = false;
            codeBox.Enabled = false;
            pairButton.Text = "Pairing...";

            try
            {
                using HttpResponseMessage response =
                    await Http.PostAsJsonAsync(
                        "/api/companion/claim",
                        new PairingClaimRequest(
                            normalizedCode,
                            Environment.MachineName));

                if (!response.IsSuccessStatusCode)
                {
                    MessageBox.Show(
                        "ZALTEREL could not pair this Companion.\n\n" +
                        "The pairing code may be invalid or expired.",
                        "Pairing Failed",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);

                    return;
                }

                string json = await response.Content.ReadAsStringAsync();

                using JsonDocument result =
                    JsonDocument.Parse(json);

                if (!result.RootElement.TryGetProperty(
                        "deviceId",
                        out JsonElement deviceElement) ||
                    !result.RootElement.TryGetProperty(
                        "deviceToken",
                        out JsonElement tokenElement))
                {
                    MessageBox.Show(
                        "ZALTEREL returned an invalid pairing response.",
                        "Pairing Failed",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);

                    return;
                }

                string? deviceId = deviceElement.GetString();
                string? deviceToken = tokenElement.GetString();

                if (string.IsNullOrWhiteSpace(deviceId) ||
                    string.IsNullOrWhiteSpace(deviceToken))
                {
                    MessageBox.Show(
                        "ZALTEREL returned incomplete pairing credentials.",
                        "Pairing Failed",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);

                    return;
                }

                config.DeviceId = deviceId;
                config.DeviceToken = deviceToken;

                SaveCompanionConfig(config);

                // Closing ends ShowDialog, and the using declaration then disposes the prompt
                // while this handler is still awaiting the cloud refresh. That is why the finally
                // block checks IsDisposed before touching the controls.
                prompt.DialogResult = DialogResult.OK;
                prompt.Close();

                await RefreshCloudStatusAsync();

                MessageBox.Show(
                    "ZALTEREL Companion paired successfully.",
                    "ZALTEREL Companion",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch
            {
                MessageBox.Show(
                    "ZALTEREL could not reach the cloud service.",
                    "Pairing Failed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                if (!prompt.IsDisposed)
                {
                    pairButton.Enabled = true;
                    codeBox.Enabled = true;
                    pairButton.Text = "Pair Companion";
                }
            }
        };

        // ShowDialog runs a modal loop until the prompt closes. The async Click handler above runs
        // inside that loop.
        prompt.ShowDialog(this);
    }

    /// <summary>
    /// Probes the pairing by posting an empty body to the snapshot endpoint with the bearer token.
    /// 401 shows pairing expired, any other status code shows Connected, and an exception shows
    /// connection failed.
    /// </summary>
    private async Task RefreshCloudStatusAsync()
    {
        CompanionConfig config = LoadCompanionConfig();

        if (string.IsNullOrWhiteSpace(config.DeviceToken))
        {
            cloudStatus.Text =
                "●  ZALTEREL Cloud         Not paired";

            cloudStatus.ForeColor =
                Color.OrangeRed;

            return;
        }

        cloudStatus.Text =
            "●  ZALTEREL Cloud         Connecting...";

        cloudStatus.ForeColor =
            Muted;

        try
        {
            using HttpRequestMessage request =
                new(HttpMethod.Post,
                    "/api/companion/snapshot");

            // The device token from the config goes in the Authorization header as a bearer token
            // on each request; the shared client has no default header.
            request.Headers.Authorization =
                new AuthenticationHeaderValue(
                    "Bearer",
                    config.DeviceToken);

            request.Content =
                JsonContent.Create(
                    new PendingSnapshotRequest());

            using HttpResponseMessage response =
                await Http.SendAsync(request);

            if (response.StatusCode ==
                System.Net.HttpStatusCode.Unauthorized)
            {
                cloudStatus.Text =
                    "●  ZALTEREL Cloud         Pairing expired";

                cloudStatus.ForeColor =
                    Color.OrangeRed;

                return;
            }

            cloudStatus.Text =
                "●  ZALTEREL Cloud         Connected";

            cloudStatus.ForeColor =
                Good;
        }
        catch
        {
            cloudStatus.Text =
                "●  ZALTEREL Cloud         Connection failed";

            cloudStatus.ForeColor =
                Color.OrangeRed;
        }
    }

    /// <summary>
    /// Searches every folder under WTF for the addon's saved-variables file, keeps only paths with
    /// a SavedVariables directory segment, and returns the most recently written one. With several
    /// accounts or characters, the last one played wins. Any enumeration error, such as access
    /// denied, gives null.
    /// </summary>
    private static string? FindSavedVariablesFile(string wowPath)
    {
        string wtfPath = Path.Combine(wowPath, "WTF");

        if (!Directory.Exists(wtfPath))
        {
            return null;
        }

        try
        {
            return Directory
                .EnumerateFiles(
                    wtfPath,
                    "WoWForeverCommandCenter.lua",
                    SearchOption.AllDirectories)
                .Where(path =>
                    path.Contains(
                        $"{Path.DirectorySeparatorChar}SavedVariables{Path.DirectorySeparatorChar}",
                        StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }
    /// <summary>
    /// Extracts the verified ZIP into a new GUID-named temp folder and returns the addon subfolder
    /// inside it, not the staging root. CleanupStagedAddon relies on this, because it deletes the
    /// parent of the returned path.
    /// </summary>
    private static string? StageAddonPackage(byte[] data)
    {
        string? stagingRoot = null;

        try
        {
            // A new GUID folder for each call keeps runs apart, so leftovers from an earlier run
            // cannot mix into this extraction.
            stagingRoot = Path.Combine(
                Path.GetTempPath(),
                "ZALTEREL",
                "addon-staging",
                Guid.NewGuid().ToString("N"));

            Directory.CreateDirectory(stagingRoot);

            using MemoryStream ms = new(data);
            using ZipArchive archive =
                new(ms, ZipArchiveMode.Read, leaveOpen: false);

            archive.ExtractToDirectory(stagingRoot);

            string addonPath = Path.Combine(
                stagingRoot,
                "WoWForeverCommandCenter");

            string tocPath = Path.Combine(
                addonPath,
                "WoWForeverCommandCenter.toc");

            string corePath = Path.Combine(
                addonPath,
                "Core.lua");

            // The extracted tree must contain the addon folder with its .toc and Core.lua.
            // Otherwise the whole staging root is removed and null is returned.
            bool valid =
                Directory.Exists(addonPath) &&
                File.Exists(tocPath) &&
                File.Exists(corePath);

            if (!valid)
            {
                Directory.Delete(
                    stagingRoot,
                    recursive: true);

                return null;
            }

            return addonPath;
        }
        catch
        {
            if (stagingRoot != null &&
                Directory.Exists(stagingRoot))
            {
                try
                {
                    Directory.Delete(
                        stagingRoot,
                        recursive: true);
                }
                catch
                {
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Deletes the GUID staging root by taking the parent of the staged addon path. Blank input and
    /// deletion errors are ignored, so it can be called unconditionally from a finally block.
    /// </summary>
    private static void CleanupStagedAddon(
        string? stagedAddonPath)
    {
        if (string.IsNullOrWhiteSpace(
            stagedAddonPath))
        {
            return;
        }

        try
        {
            string? stagingRoot =
                Directory.GetParent(
                    stagedAddonPath)?.FullName;

            if (!string.IsNullOrWhiteSpace(
                    stagingRoot) &&
                Directory.Exists(stagingRoot))
            {
                Directory.Delete(
                    stagingRoot,
                    recursive: true);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Replaces the installed addon with the staged copy and verifies that the .toc and Core.lua
    /// exist. Any exception removes the partial install and, when a backup exists, copies it back
    /// and checks it again. With no backup, the partial copy is just removed and the result is
    /// still FailedRolledBack.
    /// </summary>
    private static AddonInstallResult InstallStagedAddon(
        string wowPath,
        string stagedAddonPath,
        string? backupPath)
    {
        string installedAddon = Path.Combine(
            wowPath,
            "Interface",
            "AddOns",
            "WoWForeverCommandCenter");

        try
        {
            // Checked again because the download and staging happened after the caller's own
            // check, so the game may have started since then. Nothing has been modified when this
            // returns.
            if (IsWowRunning())
            {
                return AddonInstallResult.FailedRolledBack;
            }

            if (!Directory.Exists(stagedAddonPath))
            {
                return AddonInstallResult.FailedRolledBack;
            }

            // The old folder is deleted first because CopyDirectory overwrites files but never
            // removes them, so files dropped from the new version would otherwise remain.
            if (Directory.Exists(installedAddon))
            {
                Directory.Delete(
                    installedAddon,
                    recursive: true);
            }

            CopyDirectory(
                stagedAddonPath,
                installedAddon);

            string tocPath = Path.Combine(
                installedAddon,
                "WoWForeverCommandCenter.toc");

            string corePath = Path.Combine(
                installedAddon,
                "Core.lua");

            // Throwing here sends a failed check into the same rollback path as an I/O error.
            if (!File.Exists(tocPath) ||
                !File.Exists(corePath))
            {
                throw new IOException(
                    "Installed addon validation failed.");
            }

            return AddonInstallResult.Success;
        }
        catch
        {
            try
            {
                if (Directory.Exists(installedAddon))
                {
                    Directory.Delete(
                        installedAddon,
                        recursive: true);
                }

                // The restored copy is accepted only if the .toc and Core.lua exist again. If they
                // do not, or the restore throws, the result is FailedRollbackFailed.
                if (!string.IsNullOrWhiteSpace(backupPath) &&
                    Directory.Exists(backupPath))
                {
                    CopyDirectory(
                        backupPath,
                        installedAddon);

                    string restoredTocPath = Path.Combine(
                        installedAddon,
                        "WoWForeverCommandCenter.toc");

                    string restoredCorePath = Path.Combine(
                        installedAddon,
                        "Core.lua");

                    if (!File.Exists(restoredTocPath) ||
                        !File.Exists(restoredCorePath))
                    {
                        return AddonInstallResult.FailedRollbackFailed;
                    }
                }

                return AddonInstallResult.FailedRolledBack;
            }
            catch
            {
                return AddonInstallResult.FailedRollbackFailed;
            }
        }
    }

    /// <summary>
    /// Result of InstallStagedAddon. UpdateAddonSafelyAsync maps it to Installed,
    /// InstallFailedRolledBack or InstallFailedRollbackFailed.
    /// </summary>
    private enum AddonInstallResult
    {
        Success,
        FailedRolledBack,
        FailedRollbackFailed
    }

    /// <summary>
    /// Deserialized case-insensitively, so lower-case JSON keys such as "addon" and "version" bind
    /// to these properties.
    /// </summary>
    private sealed class UpdateManifest
    {
        public ManifestAddon? Addon { get; set; }

        public ManifestCompanion? Companion { get; set; }
    }

    /// <summary>
    /// Version is compared with the installed version as an exact string. Sha256 is compared with
    /// the computed hash ignoring case, and DownloadUrl may be absolute.
    /// </summary>
    private sealed class ManifestAddon
    {
        public string? Version { get; set; }

        public string? DownloadUrl { get; set; }

        public string? Sha256 { get; set; }
    }

    private sealed class ManifestCompanion
    {
        public string? Version { get; set; }

        public string? DownloadUrl { get; set; }

        public string? Sha256 { get; set; }
    }

    /// <summary>
    /// Copies the installed addon into a timestamped folder under the roaming AppData backups
    /// directory and returns its path. It returns null when nothing is installed or when any step
    /// throws, and the caller checks existence first so that null means failure.
    /// </summary>
    private static string? BackupInstalledAddon(string wowPath)
    {
        try
        {
            string installedAddon = Path.Combine(
                wowPath,
                "Interface",
                "AddOns",
                "WoWForeverCommandCenter");

            if (!Directory.Exists(installedAddon))
            {
                return null;
            }

            string backupRoot = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData),
                "ZALTEREL",
                "backups");

            Directory.CreateDirectory(backupRoot);

            // Local time to the second. Two backups in the same second target the same folder, and
            // the second copy overwrites matching files inside it.
            string timestamp =
                DateTime.Now.ToString("yyyyMMdd-HHmmss");

            string backupPath = Path.Combine(
                backupRoot,
                $"WoWForeverCommandCenter-{timestamp}");

            CopyDirectory(
                installedAddon,
                backupPath);

            return backupPath;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps the newest backupsToKeep folders and deletes the rest. With 7 backups and the default
    /// 5, the 2 oldest go. Errors on a single folder or on the whole listing are ignored.
    /// </summary>
    private static void CleanupOldAddonBackups(
    int backupsToKeep = 5)
    {
        try
        {
            string backupRoot = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData),
                "ZALTEREL",
                "backups");

            if (!Directory.Exists(backupRoot))
            {
                return;
            }

            // Pruning orders by creation time, not by the timestamp in the name, and keeps the
            // newest backupsToKeep.
            DirectoryInfo[] backups =
                new DirectoryInfo(backupRoot)
                    .GetDirectories(
                        "WoWForeverCommandCenter-*")
                    .OrderByDescending(
                        directory =>
                            directory.CreationTimeUtc)
                    .ToArray();

            // Skip passes over the newest backupsToKeep entries in the sorted array. Everything
            // after them is deleted.
            foreach (DirectoryInfo oldBackup in
                     backups.Skip(backupsToKeep))
            {
                try
                {
                    oldBackup.Delete(recursive: true);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Recursive copy: files first, then each subdirectory. Existing destination files are
    /// overwritten, extra ones are left, and exceptions propagate to the caller's catch in the
    /// install or backup code.
    /// </summary>
    private static void CopyDirectory(
    string sourceDirectory,
    string destinationDirectory)
    {
        Directory.CreateDirectory(
            destinationDirectory);

        foreach (string filePath in
                Directory.GetFiles(sourceDirectory))
        {
            string destinationPath =
                Path.Combine(
                    destinationDirectory,
                    Path.GetFileName(filePath));

            File.Copy(
                filePath,
                destinationPath,
                overwrite: true);
        }

        foreach (string directoryPath in
                Directory.GetDirectories(sourceDirectory))
        {
            string destinationPath =
                Path.Combine(
                    destinationDirectory,
                    Path.GetFileName(directoryPath));

            CopyDirectory(
                directoryPath,
                destinationPath);
        }
    }

    /// <summary>
    /// Checks the downloaded ZIP in memory before anything is extracted. It must contain the
    /// addon's .toc and Core.lua at exact paths, and every file entry must sit under the addon
    /// folder prefix. A corrupt archive throws and returns false.
    /// </summary>
    private static bool ValidateAddonPackage(byte[] data)
    {
        try
        {
            using MemoryStream ms = new(data);

            using ZipArchive archive =
                new(
                    ms,
                    ZipArchiveMode.Read,
                    leaveOpen: false);

            bool hasToc =
                archive.Entries.Any(entry =>
                    entry.FullName.Equals(
                        "WoWForeverCommandCenter/WoWForeverCommandCenter.toc",
                        StringComparison.OrdinalIgnoreCase));

            bool hasCore =
                archive.Entries.Any(entry =>
                    entry.FullName.Equals(
                        "WoWForeverCommandCenter/Core.lua",
                        StringComparison.OrdinalIgnoreCase));

            // Entries with an empty Name are directory entries and are exempt. For example,
            // "readme.txt" at the archive root sets hasUnsafePaths, while a file in a subfolder of
            // the addon folder does not.
            bool hasUnsafePaths =
                archive.Entries.Any(entry =>
                    !string.IsNullOrEmpty(entry.Name) &&
                    !entry.FullName.StartsWith(
                        "WoWForeverCommandCenter/",
                        StringComparison.OrdinalIgnoreCase));

            return hasToc &&
                   hasCore &&
                   !hasUnsafePaths;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Downloads the whole package into memory and returns it only if its SHA-256 matches the
    /// manifest. Network errors and hash mismatches both give null, so the caller reports both as
    /// DownloadVerificationFailed.
    /// </summary>
    private async Task<byte[]?> DownloadAndVerifyAsync(
    string downloadUrl,
    string expectedSha256)
    {
        try
        {
            byte[] data =
                await Http.GetByteArrayAsync(downloadUrl);

            string actual =
                CalculateSha256(data);

            // Ignoring case lets a manifest hash in upper-case hex match the lower-case string
            // from CalculateSha256.
            if (!actual.Equals(
                    expectedSha256,
                    StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            return data;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the digest as 64 lower-case hex characters.
    /// </summary>
    private static string CalculateSha256(
        byte[] data)
    {
        byte[] hash = SHA256.HashData(data);

        return Convert.ToHexString(hash)
            .ToLowerInvariant();
    }

    /// <summary>
    /// Returns null for a non-success status, a network or JSON error, or a body that is the JSON
    /// literal null.
    /// </summary>
    private async Task<UpdateManifest?>
    GetUpdateManifestAsync()
    {
        try
        {
            using HttpResponseMessage response =
                await Http.GetAsync(
                    "/api/addon/manifest");

            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            return await response.Content
                .ReadFromJsonAsync<UpdateManifest>(
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive =
                            true
                    });
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Every outcome UpdateAddonSafelyAsync can report. The update button shows a separate message
    /// for each value.
    /// </summary>
    private enum AddonUpdateResult
    {
        UpToDate,
        Installed,
        DeferredWowRunning,
        WowNotFound,
        ManifestInvalid,
        DownloadVerificationFailed,
        PackageInvalid,
        StagingFailed,
        BackupFailed,
        InstallFailedRolledBack,
        InstallFailedRollbackFailed
    }

    /// <summary>
    /// Carries the versions and backup path along with the result, so callers can build their
    /// messages without recomputing them.
    /// </summary>
    private sealed class AddonUpdateOutcome
    {
        public AddonUpdateResult Result { get; init; }

        public string? PreviousVersion { get; init; }

        public string? NewVersion { get; init; }

        public string? BackupPath { get; init; }
    }

    /// <summary>
    /// Silent background version of the update button: the same self-update step and addon update,
    /// with no message boxes, all exceptions swallowed and the re-entry flag cleared in finally.
    /// </summary>
    private async Task CheckForUpdatesAsync()
    {
        // A call that arrives while another check is still awaiting returns at once and does not
        // queue.
        if (updateCheckInProgress)
        {
            return;
        }

        updateCheckInProgress = true;

        try
        {
            ZalterelSelfUpdateCoordinator selfUpdateCoordinator =
                new(new ZalterelLogger());

            string companionUpdaterPath =
                Path.Combine(
                    AppContext.BaseDirectory,
                    "ZALTEREL.Updater.exe");

            // As with the button, a true result ends the process. The finally block still clears
            // the flag during shutdown.
            if (await selfUpdateCoordinator.CheckAndPrepareUpdateAsync(
                    "https://companion-cloud.example/api/addon/manifest",
                    companionUpdaterPath))
            {
                trayIcon.Visible = false;
                Application.Exit();
                return;
            }

            UpdateManifest? manifest =
                await GetUpdateManifestAsync();

            if (manifest is null)
            {
                return;
            }

            string? wowPath = DetectWow();

            string? installedVersion =
                wowPath is null
                    ? null
                    : DetectAddonVersion(wowPath);

            AddonUpdateOutcome result =
                await UpdateAddonSafelyAsync(
                    manifest,
                    wowPath,
                    installedVersion);

            // Every completed check rewrites the flag, so any result other than DeferredWowRunning
            // clears it. A null manifest returns before this point and leaves the flag as it was.
            addonUpdateDeferred =
                result.Result == AddonUpdateResult.DeferredWowRunning;

            // Only an install changes what is on disk, so only then are the labels refreshed to
            // show the new version.
            if (result.Result == AddonUpdateResult.Installed)
            {
                RefreshLocalStatus();
                await RefreshCloudStatusAsync();
            }
        }
        catch
        {
        }
        finally
        {
            updateCheckInProgress = false;
        }
    }

    /// <summary>
    /// Checks run cheapest first, and nothing is written to disk until the package is downloaded,
    /// hashed, checked and staged. Version matching is exact string equality, so any difference,
    /// such as "1.2" against "1.2.0", leads to an install.
    /// </summary>
    private async Task<AddonUpdateOutcome> UpdateAddonSafelyAsync(
        UpdateManifest manifest,
        string? wowPath,
        string? installedVersion)
    {
        string? newVersion = manifest.Addon?.Version;

        // The local function captures installedVersion and newVersion, so every return reports the
        // same versions and only the result and backup path vary.
        AddonUpdateOutcome CreateOutcome(
            AddonUpdateResult result,
            string? backupPath = null)
        {
            return new AddonUpdateOutcome
            {
                Result = result,
                PreviousVersion = installedVersion,
                NewVersion = newVersion,
                BackupPath = backupPath
            };
        }

        if (newVersion is null)
        {
            return CreateOutcome(AddonUpdateResult.ManifestInvalid);
        }

        // If installedVersion is non-null, a game path existed when it was read. If nothing is
        // installed (null), a non-null newVersion never matches and the flow continues.
        if (installedVersion == newVersion)
        {
            return CreateOutcome(AddonUpdateResult.UpToDate);
        }

        if (wowPath is null)
        {
            return CreateOutcome(AddonUpdateResult.WowNotFound);
        }

        // Addon is non-null here because newVersion came from Addon?.Version and was checked
        // above.
        if (string.IsNullOrWhiteSpace(manifest.Addon!.DownloadUrl) ||
            string.IsNullOrWhiteSpace(manifest.Addon.Sha256))
        {
            return CreateOutcome(AddonUpdateResult.ManifestInvalid);
        }

        // Checked before downloading, so a deferral costs no download. InstallStagedAddon checks
        // again just before it replaces files.
        if (IsWowRunning())
        {
            return CreateOutcome(AddonUpdateResult.DeferredWowRunning);
        }

        byte[]? data =
            await DownloadAndVerifyAsync(
                manifest.Addon.DownloadUrl,
                manifest.Addon.Sha256);

        if (data is null)
        {
            return CreateOutcome(AddonUpdateResult.DownloadVerificationFailed);
        }

        if (!ValidateAddonPackage(data))
        {
            return CreateOutcome(AddonUpdateResult.PackageInvalid);
        }

        string? stagedAddonPath =
            StageAddonPackage(data);

        if (stagedAddonPath is null)
        {
            return CreateOutcome(AddonUpdateResult.StagingFailed);
        }

        string? backupPath = null;

        try
        {
            // A backup is made only if the addon is installed. For a fresh install, backupPath
            // stays null and a failed install has nothing to restore.
            if (Directory.Exists(
                    Path.Combine(
                        wowPath,
                        "Interface",
                        "AddOns",
                        "WoWForeverCommandCenter")))
            {
                backupPath =
                    BackupInstalledAddon(wowPath);

                if (backupPath is null)
                {
                    return CreateOutcome(AddonUpdateResult.BackupFailed);
                }

                // Pruning runs after the new backup exists, so it is counted among the five kept.
                CleanupOldAddonBackups(5);
            }

            AddonInstallResult installResult =
                InstallStagedAddon(
                    wowPath,
                    stagedAddonPath,
                    backupPath);

            return installResult switch
            {
                AddonInstallResult.Success =>
                    CreateOutcome(AddonUpdateResult.Installed, backupPath),
                AddonInstallResult.FailedRolledBack =>
                    CreateOutcome(AddonUpdateResult.InstallFailedRolledBack, backupPath),
                _ =>
                    CreateOutcome(AddonUpdateResult.InstallFailedRollbackFailed, backupPath)
            };
        }
        finally
        {
            // Runs on every exit from the try, including the BackupFailed return, so the staging
            // folder never outlives the call.
            CleanupStagedAddon(stagedAddonPath);
        }
    }

    /// <summary>
    /// Posts the snapshot's root element as the JSON body with the bearer token. It returns false
    /// without a request when not paired, and false on any non-success status or exception.
    /// </summary>
    private async Task<bool> UploadSnapshotAsync(
        JsonElement snapshot)
    {
        CompanionConfig config =
            LoadCompanionConfig();

        if (string.IsNullOrWhiteSpace(
            config.DeviceToken))
        {
            return false;
        }

        try
        {
            using HttpRequestMessage request =
                new(
                    HttpMethod.Post,
                    "/api/companion/snapshot");

            request.Headers.Authorization =
                new AuthenticationHeaderValue(
                    "Bearer",
                    config.DeviceToken);

            // JsonContent.Create writes the element as it is, so the body is the addon's exported
            // JSON with no wrapper object.
            request.Content =
                JsonContent.Create(snapshot);

            using HttpResponseMessage response =
                await Http.SendAsync(request);

            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// This is async void and is started from the timer without being awaited, so a slow upload can
    /// overlap the next tick; such a tick uploads nothing. lastObservedSnapshotId is set only after
    /// a successful upload.
    /// </summary>
    private async void CheckForNewSnapshot()
    {
        // Each tick starts from scratch: it finds the game folder and the newest saved-variables
        // file and parses it, which can show the parser's error box. A snapshot without a usable
        // snapshot_id is ignored.
        string? wowPath = DetectWow();

        if (wowPath is null)
        {
            return;
        }

        string? filePath =
            FindSavedVariablesFile(wowPath);

        if (filePath is null)
        {
            return;
        }

        JsonDocument? snapshot =
            ParseSavedVariablesSnapshot(filePath);

        if (snapshot is null)
        {
            return;
        }

        // The document stays undisposed across the await below because root is a JsonElement that
        // reads from it during the upload.
        using (snapshot)
        {
            JsonElement root = snapshot.RootElement;

            if (!root.TryGetProperty(
                    "snapshot_id",
                    out JsonElement snapshotIdElement))
            {
                return;
            }

            string? snapshotId =
                snapshotIdElement.GetString();

            if (string.IsNullOrWhiteSpace(snapshotId))
            {
                return;
            }

            // An id already uploaded is not sent again. An upload still in flight makes this tick
            // skip even for a new id, and a later tick picks it up.
            if (snapshotId == lastObservedSnapshotId ||
                snapshotUploadInProgress)
            {
                return;
            }

            string characterName =
                "Unknown character";

            if (root.TryGetProperty(
                "character_name",
                out JsonElement characterElement))
            {
                characterName = characterElement.GetString()
                    ?? characterName;
            }

            syncStatus.Text =
                $"●  Uploading          {characterName}...";

            syncStatus.ForeColor =
                Muted;

            // The flag is set and cleared around the await. UploadSnapshotAsync catches its own
            // exceptions, so the reset always runs.
            snapshotUploadInProgress = true;

            bool success =
                await UploadSnapshotAsync(root);

            snapshotUploadInProgress = false;

            // lastObservedSnapshotId is left unchanged, so the next tick finds the same id unsent
            // and tries again.
            if (!success)
            {
                syncStatus.Text =
                    $"●  Upload Failed      {characterName} — Will retry";

                syncStatus.ForeColor =
                    Color.OrangeRed;

                return;
            }

            lastObservedSnapshotId =
                snapshotId;

            // Local time in 12-hour form, for example "3:07:45 PM".
            DateTime syncTime = DateTime.Now;

            syncStatus.Text =
                $"●  Last Sync          {characterName} — {syncTime:h:mm:ss tt}";

            syncStatus.ForeColor =
                Good;
        }
    }

    /// <summary>
    /// Reads the Lua saved-variables file, extracts the string assigned to ["pendingExport"],
    /// reverses Lua string escapes, takes the text from just after the prefix constant to the last
    /// closing brace, re-escapes control characters and parses the result as JSON. Any failure
    /// gives null.
    /// </summary>
    private static JsonDocument? ParseSavedVariablesSnapshot(
        string filePath)
    {
        try
        {
            string content =
                File.ReadAllText(filePath);

            // The pattern captures the quoted value, where each character is either a backslash
            // with any following character or anything other than a quote or backslash, so escaped
            // quotes do not end the match. Only the first match is used.
            Match payloadMatch =
                Regex.Match(
                    content,
                    "\\[\"pendingExport\"\\]\\s*=\\s*\"((?:\\\\.|[^\"\\\\])*)\"",
                    RegexOptions.Singleline);

            if (!payloadMatch.Success)
            {
                return null;
            }

            string escaped =
                payloadMatch.Groups[1].Value;

            // Digit escapes are tried first and take up to three digits as a decimal character
            // code. For example, "\65" becomes 'A' and "\0659" becomes "A9". Other escapes map as
            // listed below, and unknown ones keep the character after the backslash.
            string unescaped =
                Regex.Replace(
                    escaped,
                    @"\\(\d{1,3}|.)",
                    match =>
                    {
                        string value =
                            match.Groups[1].Value;

                        if (int.TryParse(
                            value,
                            out int charCode))
                        {
                            return ((char)charCode)
                                .ToString();
                        }

                        return value switch
                        {
                            "n" => "\n",
                            "r" => "\r",
                            "t" => "\t",
                            "\"" => "\"",
                            "\\" => "\\",
                            _ => value
                        };
                    });

            // JSON starts immediately after this marker. Any text before it in the exported string
            // is ignored.
            const string prefix = "ZALTEREL2JSON:";

            int prefixStart =
                unescaped.IndexOf(
                    prefix,
                    StringComparison.Ordinal);

            if (prefixStart < 0)
            {
                return null;
            }

            int jsonStart =
                prefixStart + prefix.Length;

            // The last closing brace ends the JSON, so trailing text is dropped. For example, the
            // prefix followed by {"a":1} gives jsonStart 14 and endBrace 20, and the substring of
            // length 7 is {"a":1}.
            int endBrace =
                unescaped.LastIndexOf('}');

            if (endBrace < jsonStart)
            {
                return null;
            }

            string json =
                unescaped
                    .Substring(
                        jsonStart,
                        endBrace - jsonStart + 1);

            json =
            Regex.Replace(
                json,
                @"[\x00-\x1F]",
                match => match.Value switch
                {
                    "\b" => "\\b",
                    "\f" => "\\f",
                    "\n" => "\\n",
                    "\r" => "\\r",
                    "\t" => "\\t",
                    _ => @"\u" +
                        ((int)match.Value[0])
                            .ToString("x4")
                });

            // The caller owns the returned document and must dispose it.
            return JsonDocument.Parse(json);
        }
        catch (Exception ex)
        {
            // A parse failure shows a message box with the full exception, once for each distinct
            // error. This method also runs from the 3-second snapshot timer, so a file that keeps
            // failing to parse must not raise a box on every tick.
            if (ex.Message != lastSnapshotParseError)
            {
                lastSnapshotParseError = ex.Message;

                MessageBox.Show(
                    ex.ToString(),
                    "ZALTEREL Snapshot Parser Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }

            return null;
        }
    }

    /// <summary>
    /// Reports true if a process with any of the listed names exists. The search is by exact
    /// process name without the .exe extension.
    /// </summary>
    private static bool IsWowRunning()
    {
        try
        {
            string[] processNames =
            {
                "Wow",
                "WowClassic",
                "WowClassicT",
                "WowB",
                "WowT"
            };

            // Any returns as soon as one name has a live process, so later names are not queried.
            return processNames.Any(processName =>
                Process
                    .GetProcessesByName(processName)
                    .Length > 0);
        }
        catch
        {
            // Fail closed: do not update if WoW state is uncertain
            return true;
        }
    }

    /// <summary>
    /// A path qualifies when it exists and contains WTF, Interface and Interface\AddOns. Null,
    /// empty or whitespace gives false without touching the disk.
    /// </summary>
    private static bool IsValidWowRoot(
        string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        return Directory.Exists(path) &&
               Directory.Exists(
                   Path.Combine(path, "WTF")) &&
               Directory.Exists(
                   Path.Combine(path,
                       "Interface")) &&
               Directory.Exists(
                   Path.Combine(
                       path,
                       "Interface",
                       "AddOns"));
    }

    /// <summary>
    /// Returns the configured path if it is still valid. Otherwise it scans each ready drive for
    /// two fixed parent folders, preferring a valid child folder over the parent itself. The first
    /// match is saved to config so later calls take the fast path.
    /// </summary>
    private static string? DetectWow()
    {
        CompanionConfig config =
            LoadCompanionConfig();

        // The saved path is trimmed again here, so a value edited by hand in the config file is
        // still returned without a trailing backslash.
        if (IsValidWowRoot(config.WowPath))
        {
            return config.WowPath!.TrimEnd('\\');
        }

        DriveInfo[] drives = DriveInfo.GetDrives();

        foreach (DriveInfo drive in drives)
        {
            if (!drive.IsReady)
            {
                continue;
            }

            string rootPath =
                drive.RootDirectory.FullName;

            string[] candidateParents =
            {
                Path.Combine(
                    rootPath,
                    "World of Warcraft"),

                Path.Combine(
                    rootPath,
                    "Games",
                    "World of Warcraft")
            };

            foreach (string parent in candidateParents)
            {
                if (!Directory.Exists(parent))
                {
                    continue;
                }

                string[] children =
                    Directory.GetDirectories(parent);

                // Children are checked before the parent, so an installation inside a subfolder of
                // the parent is found even if the parent also looks valid.
                foreach (string child in children)
                {
                    if (IsValidWowRoot(child))
                    {
                        config.WowPath =
                            child.TrimEnd('\\');

                        SaveCompanionConfig(config);
                        return config.WowPath;
                    }
                }

                if (IsValidWowRoot(parent))
                {
                    config.WowPath =
                        parent.TrimEnd('\\');

                    SaveCompanionConfig(config);
                    return config.WowPath;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Reads the addon's .toc line by line and returns the value of the first "## Version:" line.
    /// It returns null when the .toc is missing, and a placeholder text when no version line
    /// exists.
    /// </summary>
    private static string? DetectAddonVersion(
        string wowPath)
    {
        string tocPath = Path.Combine(
            wowPath,
            "Interface",
            "AddOns",
            "WoWForeverCommandCenter",
            "WoWForeverCommandCenter.toc");

        if (!File.Exists(tocPath))
        {
            return null;
        }

        foreach (string line in
                 File.ReadLines(tocPath))
        {
            if (line.StartsWith(
                "## Version:",
                StringComparison.OrdinalIgnoreCase))
            {
                // The tag "## Version:" is 11 characters, so [11..] starts just after the colon;
                // "## Version: 1.4.2" gives "1.4.2" after Trim.
                return line[11..].Trim();
            }
        }

        return "Installed — version unknown";
    }

    /// <summary>
    /// Show makes the hidden form visible, Normal undoes a minimized state, and Activate brings it
    /// to the foreground.
    /// </summary>
    private void ShowFromTray()
    {
        Show();

        WindowState = FormWindowState.Normal;

        Activate();
    }

    /// <summary>
    /// The current user's Run key, whose values Windows launches at sign-in. HKCU needs no
    /// administrator rights.
    /// </summary>
    private static string StartupKey => "Software\\Microsoft\\Windows\\CurrentVersion\\Run";

    /// <summary>
    /// Only the presence of the value is checked, not whether it points to the current executable.
    /// </summary>
    private static bool IsStartupEnabled()
    {
        using RegistryKey? key =
            Registry.CurrentUser
                .OpenSubKey(StartupKey);

        return key?.GetValue("ZALTEREL Companion") != null;
    }

    /// <summary>
    /// CreateSubKey opens the key writable, creating it if missing. DeleteValue with false does not
    /// throw when the value is absent, so disabling twice is harmless.
    /// </summary>
    private static void SetStartup(bool enabled)
    {
        using RegistryKey key =
            Registry.CurrentUser
                .CreateSubKey(StartupKey);

        if (enabled)
        {
            // The path is quoted so a folder with spaces is read as one command, not split into
            // arguments.
            key.SetValue(
                "ZALTEREL Companion",
                $"\"{Application.ExecutablePath}\"");
        }
        else
        {
            key.DeleteValue(
                "ZALTEREL Companion",
                false);
        }
    }

    /// <summary>
    /// Stored as companion.json. StartWithWindows is nullable so null can mean no choice yet, which
    /// the constructor treats as the first run.
    /// </summary>
    private sealed class CompanionConfig
    {
        public string? DeviceToken { get; set; }

        public string? DeviceId { get; set; }

        public string? WowPath { get; set; }

        public string? LastSnapshot { get; set; }

        public string? LastUploadAt { get; set; }

        public bool? StartWithWindows { get; set; }
    }

    /// <summary>
    /// PostAsJsonAsync uses web defaults, so these records serialize with camel-case names such as
    /// requestToken and deviceName.
    /// </summary>
    private sealed record BrowserPairStartRequest(string RequestToken, string DeviceName);

    private sealed record BrowserPairClaimRequest(string RequestToken);

    private sealed record PairingClaimRequest(string Code, string DeviceName);

    /// <summary>
    /// Has no members, so it serializes to an empty JSON object.
    /// </summary>
    private sealed record PendingSnapshotRequest();

    /// <summary>
    /// Roaming AppData path. SaveCompanionConfig creates the folder when needed, and backups live
    /// in a sibling folder of the same parent.
    /// </summary>
    private static string ConfigPath =>
        Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData),
            "ZALTEREL",
            "companion.json");

    /// <summary>
    /// Never throws. A missing file, unreadable or invalid JSON, or a JSON null all give a default
    /// config. Property names match case-insensitively.
    /// </summary>
    private static CompanionConfig LoadCompanionConfig()
    {
        try
        {
            if (!File.Exists(ConfigPath))
            {
                return new CompanionConfig();
            }

            string json =
                File.ReadAllText(ConfigPath);

            return JsonSerializer.Deserialize<CompanionConfig>(
                json,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                }) ?? new CompanionConfig();
        }
        catch
        {
            return new CompanionConfig();
        }
    }

    /// <summary>
    /// Writes the whole object over the file with PascalCase names, which the case-insensitive
    /// loader reads back. Errors are swallowed, so a failed save leaves the old file with no sign
    /// to the caller.
    /// </summary>
    private static void SaveCompanionConfig(
        CompanionConfig config)
    {
        try
        {
            string? directory =
                Path.GetDirectoryName(ConfigPath);

            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string json =
                JsonSerializer.Serialize(
                    config,
                    new JsonSerializerOptions
                    {
                        WriteIndented = true
                    });

            File.WriteAllText(
                ConfigPath,
                json);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Standard designer disposal: releases the components container, then lets the base form
    /// dispose its controls.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }
}
