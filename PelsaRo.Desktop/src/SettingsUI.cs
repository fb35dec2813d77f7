/*
 * Runs the settings window. It shows the signed-in clinician and their practices, edits local
 * settings that take effect after an application restart, and edits account preferences that are
 * uploaded to the server as they change. Local edits go through EnableSave, which sets
 * _restartRequiredChanges; Save then writes them in Save_Action and restarts the application.
 * Account-preference edits go through ScheduleSyncedPreferencesSave, which restarts a 700 ms timer
 * whose tick calls PersistSyncedPreferencesAsync under a one-slot semaphore. A set of _updating
 * flags is raised whenever code, rather than the user, changes a control, so the change handlers
 * ignore those writes. Saving and closing both flush queued uploads first, and for the Emis system
 * type the clinician and site lists are fetched from the clinical system and cached as JSON under
 * the roaming application-data folder.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelsaRo.Desktop.Controls;
using PelsaRo.Emis;
using PelsaRo.Utilities;
using PelsaRo.Utilities.Classes;
using ProgressBar = System.Windows.Forms.ProgressBar;

namespace PelsaRo.Desktop;

/// <summary>
/// Handlers run on the UI thread, and async void handlers resume there after each await, so plain
/// bool flags coordinate them; the semaphore serialises only the upload itself.
/// </summary>
public class SettingsUI : Form
{
    /// <summary>
    /// Smallest height of panelAccount; UpdateAvailablePracticesLayout grows the panel past this
    /// when the practice list needs more room.
    /// </summary>
    private const int AccountPanelBaseHeight = 100;
    /// <summary>
    /// Space kept below the practice list label inside panelAccount.
    /// </summary>
    private const int AccountPanelBottomPadding = 9;
    /// <summary>
    /// Minimum height of the practice list label, matching its designed height of 52.
    /// </summary>
    private const int AvailablePracticesValueBaseHeight = 52;
    /// <summary>
    /// Raised while PopulateAdvanced or RefreshSyncedPreferencesAsync set advanced controls, so
    /// their change handlers neither save nor mark the form dirty.
    /// </summary>
    bool _updatingAdvanced;
    /// <summary>
    /// Raised while the practice combo is rebound or the Site ID box is rewritten, so
    /// SelectedIndexChanged and EnableSave ignore those changes.
    /// </summary>
    bool _updatingPracticeSelection;
    /// <summary>
    /// Raised by RefreshTargetBPDisplay while it rewrites the target radios and boxes; it blocks
    /// both EnableSave and preference uploads.
    /// </summary>
    bool _updatingTargetBP;
    /// <summary>
    /// Raised while preferences loaded from the server are applied, so applying them does not
    /// schedule an upload straight back.
    /// </summary>
    bool _updatingSyncedPreferences;
    /// <summary>
    /// True once preferences have loaded; until then ScheduleSyncedPreferencesSave does nothing and
    /// PersistSyncedPreferencesAsync skips the upload, so the defaults shown before loading do not
    /// overwrite the account's values.
    /// </summary>
    bool _syncedPreferencesLoaded;
    /// <summary>
    /// Set by EnableSave when a setting that needs a restart changed; it enables Save, triggers the
    /// discard prompt on close and blocks the clinician-list refresh.
    /// </summary>
    bool _restartRequiredChanges;
    /// <summary>
    /// Pending means an upload is queued on the timer, InProgress that one is awaiting the server,
    /// and Failed that the last upload failed or the personal target was incomplete, which keeps
    /// Save enabled as a retry.
    /// </summary>
    bool _accountPreferenceSavePending;
    bool _accountPreferenceSaveInProgress;
    bool _accountPreferenceSaveFailed;
    /// <summary>
    /// Set when loading preferences failed; Save then retries the load instead of saving.
    /// </summary>
    bool _accountPreferenceLoadFailed;
    /// <summary>
    /// Lets the second Close call made by FormClosing through after a successful flush.
    /// </summary>
    bool _allowCloseAfterPreferenceSave;
    /// <summary>
    /// Stops a repeated close attempt from starting a second flush while one is still awaiting.
    /// </summary>
    bool _preferenceSaveBeforeCloseInProgress;
    /// <summary>
    /// True until the constructor finishes, so control setup there does not count as an edit.
    /// </summary>
    bool _initialising = true;
    /// <summary>
    /// Result of the last clinical-system availability check; false disables Save.
    /// </summary>
    bool _selectedClinicalSystemAvailable = true;
    /// <summary>
    /// One-slot semaphore so that a timer tick and a flush from Save or closing run their uploads
    /// one after the other.
    /// </summary>
    private readonly SemaphoreSlim _accountPreferenceSaveLock = new(1, 1);
    /// <summary>
    /// Debounce timer: each scheduled save restarts it, so an upload fires one interval after the
    /// last change.
    /// </summary>
    readonly System.Windows.Forms.Timer _accountPreferenceSaveTimer;
    /// <summary>
    /// Shared tooltip for the credential box's copy hint and for the hover notes on the synced
    /// panels.
    /// </summary>
    readonly ToolTip _machineGuidToolTip;
    /// <summary>
    /// These radio buttons and the status label are built in InitialiseSyncedPreferencesPanel and
    /// InitialiseTargetBPPreferencePanel, and are null until those run.
    /// </summary>
    RadioButton _radioImportAsExistingMedication;
    RadioButton _radioImportAsNewPrescription;
    RadioButton _radioFloatingWindowHorizontal;
    RadioButton _radioFloatingWindowVertical;
    RadioButton _radioOpenPelsaRoInViewer;
    RadioButton _radioOpenPelsaRoInBrowser;
    RadioButton _radioUsePracticeTarget;
    RadioButton _radioUsePersonalTarget;
    Label _labelSyncedPreferencesStatus;
    bool forceConnectionStart = false;
    private const string ActiveUsersFileName = "ActiveUsers.json";
    private const string SitesFileName = "Sites.json";
    /// <summary>
    /// Both cache paths sit in the app's folder under the roaming application-data folder and are
    /// recomputed on each access.
    /// </summary>
    private string ActiveUsersFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelsaRo", ActiveUsersFileName);
    private string SitesFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelsaRo", SitesFileName);
    /// <summary>
    /// In-memory clinician list, replaced by a fetch or by reading the cache file, and searched by
    /// Username in Save_Action.
    /// </summary>
    private List<GP> GPUsersList = new();
    /// <summary>
    /// In-memory site list, searched by LocationRefID in Save_Action.
    /// </summary>
    private List<SiteListClass> SiteList = new();
    private IContainer components = null;
    private System.Windows.Forms.Button ButtonSave;
    private System.Windows.Forms.Button ButtonCancel;
    private System.Windows.Forms.Label LabelUsername;
    private System.Windows.Forms.Label LabelPassword;
    private System.Windows.Forms.TextBox TextUsername;
    private System.Windows.Forms.TextBox TextPassword;
    private System.Windows.Forms.CheckBox CheckBoxKeepAlive;
    private System.Windows.Forms.TextBox TextServer;
    private System.Windows.Forms.Label LabelServer;
    private System.Windows.Forms.CheckBox CheckBoxLogToFile;
    private System.Windows.Forms.CheckBox CheckBoxDebug;
    private System.Windows.Forms.CheckBox CheckBoxClinDebug;
    private System.Windows.Forms.Button ButtonUploadSupportLogs;
    private System.Windows.Forms.Panel panelAccount;
    private System.Windows.Forms.Panel PanelAdvanced;
    private System.Windows.Forms.Label LabelAvailablePracticesValue;
    private System.Windows.Forms.Label LabelAvailablePractices;
    private System.Windows.Forms.Label LabelLoggedInUserValue;
    private System.Windows.Forms.Label LabelLoggedInUser;
    private System.Windows.Forms.Label LabelAdvanced;
    private System.Windows.Forms.Panel PanelSettings;
    private System.Windows.Forms.ComboBox ComboCurrentPractice;
    private System.Windows.Forms.Label LabelCurrentPractice;
    private System.Windows.Forms.Label LabelSettings;
    private FlowLayoutPanel FlowLayoutSettings;
    private System.Windows.Forms.Panel PanelClinicalSettings;
    private System.Windows.Forms.Label LabelClinicalSettings;
    private System.Windows.Forms.Panel PanelButtons;
    private System.Windows.Forms.Button ButtonOpenProgramData;
    private System.Windows.Forms.Button ButtonOpenAppData;
    private System.Windows.Forms.Button ButtonLogout;
    private System.Windows.Forms.Label LabelClinicalSystem;
    private System.Windows.Forms.ComboBox ComboSystemType;
    private Button buttonRefresh;
    private ComboBox comboBoxGPList;
    private Label labelGPList;
    private Label labelSiteList;
    private ComboBox comboBoxSiteList;
    private Label label1;
    private Label label2;
    private Panel panelSiteDetails;
    private Panel panelAdvancedButton;
    private Panel panelOrientation;
    private Label labelOrientation;
    private Label labelOrientationStatus;
    private ToggleSwitch toggleFloatingOrientation;
    private Panel panelOpenPelsaRo;
    private Label labelOpenPelsaRo;
    private Label labelOpenPelsaRoStatus;
    private ToggleSwitch toggleOpenPelsaRoInViewer;
    private Panel panelTargetBP;
    private Label labelTargetBP;
    private Label labelTargetSystolic;
    private Label labelTargetDiastolic;
    private TextBox textTargetSystolic;
    private TextBox textTargetDiastolic;
    private System.Windows.Forms.CheckBox CheckBoxUseLocalTargetBP;
    /// <summary>
    /// Builds the form in an order the later calls depend on: designer controls first, then the
    /// code-built panels and radios, which PopulateAdvanced reads through RefreshTargetBPDisplay,
    /// then the system type combo, whose value UpdateClinicalCredentialDisplay reads. Combo
    /// handlers are attached after their initial values are set, and _initialising is cleared last,
    /// so nothing done here marks the form as changed.
    /// </summary>
    public SettingsUI()
    {
        InitializeComponent();

        // Add a collapsible Research Analysis control directly below the advanced settings.
        var researchButton = new Button
        {
            Text = "Research Analysis",
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(175, 30),
            Margin = new Padding(0),
            TabIndex = 0
        };
        // Opens the research window; nothing else on this form depends on it.
        researchButton.Click += (_, __) => ResearchAnalysisForm.Open();

        // The wrapper is indented by TextServer.Left so the button lines up with the advanced
        // inputs, and it starts with the advanced panel's visibility.
        var researchPanel = new FlowLayoutPanel
        {
            Name = "panelResearchAnalysis",
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(PanelAdvanced.Width, 0),
            Margin = PanelAdvanced.Margin,
            Padding = new Padding(TextServer.Left, 0, 0, 6),
            WrapContents = false,
            Visible = PanelAdvanced.Visible,
            TabIndex = 9
        };
        researchPanel.Controls.Add(researchButton);

        FlowLayoutSettings.Controls.Add(researchPanel);
        // Add alone would put the panel after the buttons panel; this moves it to directly after
        // PanelAdvanced in the top-down flow.
        FlowLayoutSettings.Controls.SetChildIndex(researchPanel, FlowLayoutSettings.Controls.GetChildIndex(PanelAdvanced) + 1);

        // Keep the Research Analysis control collapsed/expanded with the advanced settings.
        PanelAdvanced.VisibleChanged += (_, __) => researchPanel.Visible = PanelAdvanced.Visible;

        _machineGuidToolTip = new ToolTip();
        // Waits 700 ms after the last preference edit before uploading.
        _accountPreferenceSaveTimer = new System.Windows.Forms.Timer
        {
            Interval = 700
        };
        _accountPreferenceSaveTimer.Tick += AccountPreferenceSaveTimer_Tick;
        // Must run before PopulateAdvanced, because RefreshTargetBPDisplay and the preference load
        // use the radio buttons created here.
        InitialiseSyncedPreferencesPanel();
        InitialiseTargetBPPreferencePanel();

        // The credential box first shows the machine GUID from the machine-local config, created
        // on first use, as a read-only click-to-copy field.
        var machineConfig = MachineLocalConfigStore.GetOrCreate();
        TextUsername.Text = Settings.Current.User.Username;
        TextPassword.Text = machineConfig.MachineGuid;
        TextPassword.ReadOnly = true;
        TextPassword.Cursor = Cursors.Hand;
        _machineGuidToolTip.SetToolTip(TextPassword, "Click to copy");
        panelSiteDetails.Visible = false;
        // Fills the system type combo; UpdateClinicalCredentialDisplay then reads its selection
        // and may replace the machine GUID with a stored API key.
        PopulateSiteType();
        UpdateClinicalCredentialDisplay();

        // Attached after the box is filled, so the initial value is not an edit; later API-key
        // typing marks a restart-requiring change.
        TextPassword.TextChanged += EnableSave;

        // The clinician and site pickers apply only to the Emis type; EnableSaveSysType keeps this
        // in step when the selection changes.
        if (Settings.Current.SystemType == SystemType.Emis)
        {
            panelSiteDetails.Visible = true;
        }


        // EnableSaveSysType rather than EnableSave, because a system change also switches panels
        // and checks availability.
        ComboSystemType.SelectedIndexChanged += EnableSaveSysType;
        comboBoxGPList.SelectedIndexChanged += EnableSave;
        comboBoxSiteList.SelectedIndexChanged += EnableSave;
        ComboCurrentPractice.SelectedIndexChanged += ComboCurrentPractice_SelectedIndexChanged;
        // Unsubscribed in FormClosing when a close goes ahead, so the shared Settings object stops
        // calling this form.
        Settings.Current.PracticeContextChanged += Settings_PracticeContextChanged;
        // Re-reads login and practice state each time the window is activated, so changes made
        // while it was inactive show up.
        Activated += (_, __) => RefreshSessionState();

        UpdateCurrentPracticeDisplay();
        PopulateAdvanced();

        // Escape presses the Close button.
        CancelButton = ButtonCancel;
	    label1.Text = "App version: " + NotificationIcon.GetAppVersion();
        // Cleared only now so the setup above is not treated as user edits; UpdateSaveButtonState
        // then leaves Save disabled.
        _initialising = false;
        UpdateSaveButtonState();
    }

    /// <summary>
    /// Places the window at its remembered position, refreshes the session display, then fetches
    /// account preferences; the synced controls stay disabled until that fetch succeeds.
    /// </summary>
    private async void SettingsUI_Load(object sender, EventArgs e)
    {
        WindowLocation.PositionOnScreen(this, "Settings");
        RefreshSessionState();
        await RefreshSyncedPreferencesAsync();
    }

    /// <summary>
    /// Runs on each close attempt. Being async void, it returns to the caller at its first await,
    /// so e.Cancel is set before awaiting the flush; on success it calls Close again with
    /// _allowCloseAfterPreferenceSave set, and that second pass falls through to the cleanup at the
    /// end.
    /// </summary>
    private async void SettingsUI_FormClosing(object sender, FormClosingEventArgs e)
    {
        // Only closes started by the user ask about unsaved restart settings; other close reasons
        // skip the prompt.
        if (e.CloseReason == CloseReason.UserClosing && _restartRequiredChanges)
        {
            var discardChanges = UiHelpers.ShowForegroundMessage(
                this,
                "Discard your unsaved settings changes?",
                "Unsaved Settings",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            // Any answer but Yes keeps the form open.
            if (discardChanges != DialogResult.Yes)
            {
                e.Cancel = true;
                return;
            }

            // Cleared so the second Close after a flush does not ask again.
            _restartRequiredChanges = false;
        }

        // A queued, running or failed upload keeps the window open until a flush succeeds; a
        // failed flush leaves it open with its message shown.
        if (!_allowCloseAfterPreferenceSave && (_accountPreferenceSaveFailed || _accountPreferenceSavePending || _accountPreferenceSaveInProgress))
        {
            e.Cancel = true;
            if (_preferenceSaveBeforeCloseInProgress)
            {
                return;
            }

            // Stopping the timer keeps its tick from starting a second upload alongside this
            // flush.
            _preferenceSaveBeforeCloseInProgress = true;
            _accountPreferenceSaveTimer.Stop();
            // Failure messages are shown because the user is waiting on this close.
            if (await FlushSyncedPreferencesAsync(showFailureMessage: true))
            {
                _allowCloseAfterPreferenceSave = true;
                Close();
            }
            // Cleared in both outcomes so a later close attempt can flush again.
            _preferenceSaveBeforeCloseInProgress = false;
            return;
        }

        // Cleanup runs only on a close that goes ahead; the timer and semaphore are disposed, so
        // nothing may use them after this.
        _accountPreferenceSaveTimer.Stop();
        _accountPreferenceSaveTimer.Dispose();
        _accountPreferenceSaveLock.Dispose();
        Settings.Current.PracticeContextChanged -= Settings_PracticeContextChanged;
        WindowLocation.SaveLocation(this, "Settings");
    }

    private void LinkForgottenPassword_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
        // With a server URL ending in a slash this is that URL plus Forgotten; without the slash
        // the word is joined onto the last path segment.
        string url = $"{Settings.Current.Server.URL}Forgotten";
        SystemBrowser.OpenBrowser(url);
    }

    /// <summary>
    /// Copies the machine GUID to the clipboard. It acts only when the box is read-only, which is
    /// how UpdateClinicalCredentialDisplay shows the GUID, so clicking an editable API key does
    /// nothing; a blank box copies nothing.
    /// </summary>
    private void TextPassword_Click(object sender, EventArgs e)
    {
        if (!TextPassword.ReadOnly)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(TextPassword.Text))
        {
            return;
        }

        // Clipboard access throws when another process holds the clipboard; that is logged and
        // reported in the tooltip instead of being raised.
        try
        {
            Clipboard.SetText(TextPassword.Text);
            // The tooltip appears 24 pixels above the box for one second.
            _machineGuidToolTip.Show("Copied", TextPassword, 0, -24, 1000);
        }
        catch (Exception ex)
        {
            Log.Write(Microsoft.Extensions.Logging.LogLevel.Warning, "Unable to copy Machine GUID. " + ex.Message);
            _machineGuidToolTip.Show("Unable to copy", TextPassword, 0, -24, 1200);
        }
    }

    /// <summary>
    /// Practice or login changes made elsewhere refresh the open window.
    /// </summary>
    private void Settings_PracticeContextChanged(object sender, EventArgs e)
    {
        RefreshSessionState();
    }

    /// <summary>
    /// panelAdvancedButton shares this handler, so a click anywhere on that strip toggles the
    /// panel, and the research panel follows through VisibleChanged.
    /// </summary>
    private void LabelAdvanced_Click(object sender, EventArgs e)
    {
        PanelAdvanced.Visible = !PanelAdvanced.Visible;
        UpdateAdvancedLabel();
    }

    private void UpdateAdvancedLabel()
    {
        LabelAdvanced.Text = PanelAdvanced.Visible ? "- Hide Advanced Settings" : "+ Show Advanced Settings";
    }

    /// <summary>
    ///     when save button is clicked, update the settings and quit
    /// </summary>
    private async void ButtonSave_Click(object sender, EventArgs e)
    {
        // Save runs these steps in order: a restart change to an unavailable clinical system is
        // refused; a failed preference load with nothing else changed is retried instead; queued
        // or failed uploads are flushed and must succeed; with no restart change that is the end;
        // otherwise the settings are written and the application notifies and restarts.
        if (_restartRequiredChanges && !CheckSelectedClinicalSystemAvailability(showMessage: true))
        {
            UpdateSaveButtonState();
            return;
        }

        // Here Save acts as the retry that the load-failure status text offers.
        if (_accountPreferenceLoadFailed && !_restartRequiredChanges)
        {
            await RefreshSyncedPreferencesAsync();
            return;
        }

        // The timer is stopped so the flush below is the only upload.
        _accountPreferenceSaveTimer.Stop();
        if ((_accountPreferenceSavePending || _accountPreferenceSaveFailed)
            && !await FlushSyncedPreferencesAsync(showFailureMessage: true))
        {
            return;
        }

        if (!_restartRequiredChanges)
        {
            UpdateSaveButtonState();
            return;
        }

        // Writes the restart-requiring settings before the restart below.
        Save_Action();
        _restartRequiredChanges = false;
        UpdateSaveButtonState();
        ShowRestartingNotification();
        // Gives the one-second balloon time to show before the restart.
        await Task.Delay(1000);

        // The tray icon is hidden and disposed before the application restarts.
        if (NotificationIcon.TrayIcon != null)
        {
            NotificationIcon.TrayIcon.Visible = false;
            NotificationIcon.TrayIcon.Dispose();
        }

        Program.RestartApplicationGracefully();
    }

    /// <summary>
    /// Nothing is shown when there is no tray icon.
    /// </summary>
    private void ShowRestartingNotification()
    {
        if (NotificationIcon.TrayIcon == null)
        {
            return;
        }

        NotificationIcon.TrayIcon.BalloonTipTitle = "SolneTo";
        NotificationIcon.TrayIcon.BalloonTipText = "Settings saved. Restarting SolneTo now...";
        NotificationIcon.TrayIcon.BalloonTipIcon = ToolTipIcon.Info;
        NotificationIcon.TrayIcon.ShowBalloonTip(1000);
    }

    /// <summary>
    /// Copies the form into Settings and the clinical-settings dictionary, then saves. The site ID
    /// is the current practice's OdsCode when there is one, else the typed Site ID; e.g. with
    /// practice code P1 and typed X, SiteID becomes P1. forceConnectionStart is set when the
    /// username, site ID, server URL, clinician or site changed.
    /// </summary>
    private void Save_Action()
    {
        if(TextUsername.Text != Settings.Current.User.Username) forceConnectionStart = true;
        Settings.Current.User.Username = TextUsername.Text;
        SaveDefaultTargetBPSettings();
        string siteId = !string.IsNullOrWhiteSpace(Settings.Current.CurrentPractice?.OdsCode)
            ? Settings.Current.CurrentPractice.OdsCode!
            : TextUsername.Text;
        if (siteId != Settings.Current.SiteID) forceConnectionStart = true;
        Settings.Current.SiteID = siteId;
        // The box is rewritten with the resolved ID, so after saving it shows the practice code
        // when a practice is current.
        TextUsername.Text = Settings.Current.SiteID;
        if (TextServer.Text != Settings.Current.Server.URL) forceConnectionStart = true;
        Settings.Current.Server.URL = TextServer.Text;
        Settings.Current.LogFile = CheckBoxLogToFile.Checked;
        Settings.Current.Debug = CheckBoxDebug.Checked;
        Settings.Current.SetClinicalDebug(CheckBoxClinDebug.Checked);
        Settings.Current.SystemType = (SystemType)ComboSystemType.SelectedValue;
        // Fills missing clinical keys for the chosen system type before they are read back, so the
        // lookups below find defaults.
        EnsureClinicalSettingsDefaults();
        Dictionary<string, string> settings = Settings.Current.ClinicalGet();
        // tbUsername starts as a fixed test username and is replaced only when a clinician is
        // picked.
        if (Settings.Current.SystemType == SystemType.Emis)
        {
            settings["tbUsername"] = "SolneTotest";
            if (comboBoxGPList.SelectedIndex > -1)
            {
                var GPListSelectedValue = comboBoxGPList.SelectedValue.ToString();
                // Matches the cached clinician by Username, the combo's value member set in
                // PopulateActiveUsers.
                var gpdetails = GPUsersList.Where(gpul => gpul.Username == GPListSelectedValue).FirstOrDefault();
                settings["tbUsername"] = GPListSelectedValue;
                settings["PersonRefID"] = gpdetails.PersonRefID;
                settings["PersonGUID"] = gpdetails.PersonGUID;
                forceConnectionStart = true;
            }

            if(comboBoxSiteList.SelectedIndex > -1)
            {
                var thisSite = comboBoxSiteList.SelectedValue.ToString();
                // Sites are matched by LocationRefID, the combo's value member set in
                // PopulateSites.
                var sitedetails = SiteList.Where(sl => sl.LocationRefID == thisSite).FirstOrDefault();
                settings["LocationName"] = sitedetails.LocationName;
                settings["LocationRefID"] = sitedetails.LocationRefID;
                settings["LocationGUID"] = sitedetails.LocationGUID;
                settings["LocationTypeDescription"] = sitedetails.LocationTypeDescription;
                settings["LocationTypeRefID"] = sitedetails.LocationTypeRefID;
                settings["LocationTypeGUID"] = sitedetails.LocationTypeGUID;
                forceConnectionStart = true;
            }
           
            // Same OdsCode-or-Site-ID choice as siteId above; the two organisation keys take that
            // value prefixed with A.
            string emisCDB = !string.IsNullOrWhiteSpace(Settings.Current.CurrentPractice?.OdsCode)
                ? Settings.Current.CurrentPractice!.OdsCode!
                : TextUsername.Text;
            settings["CDB"] = emisCDB;
            settings["tbReceivingOrganisation"] = "A" + emisCDB;
            settings["tbSendingOrganisation"] = "A" + emisCDB;

        }
        // The API-key system types store the credential box text as APIKey.
        if (Settings.Current.SystemType == SystemType.Semble || Settings.Current.SystemType == SystemType.Cliniko)
        {
            settings["APIKey"] = TextPassword.Text;
        }

        // Writes the dictionary back, applies the current practice's configuration and saves
        // without forcing a connection.
        Settings.Current.ClinicalSet(settings);
        Settings.Current.ApplyCurrentPracticeConfiguration();
        Settings.Current.Save(false);
    }

    private void ButtonCancel_Click(object sender, EventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Requires a login; the button is disabled during the upload so it cannot be pressed twice. On
    /// success the response body is parsed as JSON and its fileName is reported, with Unavailable
    /// when that field is missing.
    /// </summary>
    private async void ButtonUploadSupportLogs_Click(object sender, EventArgs e)
    {
        if (!IsLoggedIn())
        {
            UiHelpers.ShowForegroundMessage(
                this,
                "Please log in to PelsaRo before uploading diagnostic logs.",
                "Support Logs");
            return;
        }

        ButtonUploadSupportLogs.Enabled = false;
        try
        {
            var result = await CallHomeNotifier.UploadSupportLogsAsync();
            if (result?.Success == true)
            {
                // A body that is not JSON throws here and is reported by the catch below.
                var uploadResponse = JObject.Parse(result.Data);
                var storedFileName = uploadResponse.Value<string>("fileName") ?? "Unavailable";
                UiHelpers.ShowForegroundMessage(
                    this,
                    "The diagnostic log was uploaded to support as " + storedFileName + ".",
                    "Support Logs Uploaded");
            }
            else
            {
                UiHelpers.ShowForegroundMessage(
                    this,
                    "Unable to upload diagnostic logs. " + (result?.ErrorMessage ?? "Please try again later."),
                    "Support Log Upload Failed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
        catch (Exception ex)
        {
            Log.Write(Microsoft.Extensions.Logging.LogLevel.Error, "Support log upload UI failed: " + ex.Message);
            UiHelpers.ShowForegroundMessage(
                this,
                "Unable to upload diagnostic logs. " + ex.Message,
                "Support Log Upload Failed",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            ButtonUploadSupportLogs.Enabled = true;
        }
    }

    /// <summary>
    /// Acts as Logout or Login depending on IsLoggedIn. Logout opens the website logout page,
    /// clears OptBPT, OptBPR, OptBPU and OptBPTExp with the practice context in Settings and on
    /// NotificationIcon, and deletes the cached demographics; Login awaits WebAPI.Login. Both then
    /// reload preferences and the account display.
    /// </summary>
    private async void ButtonLogout_Click(object sender, EventArgs e)
    {
        ButtonLogout.Enabled = false;
        try
        {
            if (IsLoggedIn())
            {
                LaunchWebsiteLogout();

                // Cleared and saved in Settings, and separately on NotificationIcon, because
                // IsLoggedIn reads the NotificationIcon copy.
                Settings.Current.OptBPT = string.Empty;
                Settings.Current.OptBPR = string.Empty;
                Settings.Current.OptBPU = string.Empty;
                Settings.Current.OptBPTExp = string.Empty;
                Settings.Current.ClearPracticeContext();
                Settings.Current.Save(false);
                ClinicianDemographicsStore.Delete();

                NotificationIcon.OptBPT = string.Empty;
                NotificationIcon.OptBPR = string.Empty;
                NotificationIcon.OptBPU = string.Empty;
                NotificationIcon.OptBPTExp = string.Empty;
                NotificationIcon.SetClinicianDemographics(null);
            }
            else
            {
                await WebAPI.Login();
            }
            await RefreshSyncedPreferencesAsync();
            UpdateClinicianDetailsDisplay();
            PopulateAvailablePractices();
            UpdateCurrentPracticeDisplay();
        }
        finally
        {
            // Runs even if login throws, so the button is re-enabled with text matching the new
            // state.
            UpdateAuthButtonState();
            ButtonLogout.Enabled = true;
        }
    }

    /// <summary>
    /// Resolves logoutapp against the server URL with standard URI rules: a base path ending in
    /// /app/ gives /app/logoutapp, one ending in /app gives /logoutapp. A blank URL opens nothing;
    /// a non-blank URL that cannot be parsed makes the Uri constructor throw.
    /// </summary>
    private void LaunchWebsiteLogout()
    {
        if (string.IsNullOrWhiteSpace(Settings.Current.Server.URL))
        {
            return;
        }

        var baseUri = new Uri(Settings.Current.Server.URL);
        var logoutUri = new UriBuilder(new Uri(baseUri, "logoutapp"));

        SystemBrowser.OpenBrowser(logoutUri.Uri.ToString());
    }

    /// <summary>
    /// Logged in means NotificationIcon holds a non-blank OptBPT, which Logout clears.
    /// </summary>
    private bool IsLoggedIn() => !string.IsNullOrWhiteSpace(NotificationIcon.OptBPT);

    private void UpdateAuthButtonState()
    {
        ButtonLogout.Text = IsLoggedIn() ? "Logout" : "Login";
    }

    /// <summary>
    /// Re-reads login, clinician, practices and target BP from Settings; called on load, on
    /// activation and when the practice context changes.
    /// </summary>
    public void RefreshSessionState()
    {
        UpdateAuthButtonState();
        UpdateClinicianDetailsDisplay();
        PopulateAvailablePractices();
        UpdateCurrentPracticeDisplay();
        // A target typed but not yet uploaded, or whose upload failed, is kept on screen.
        if (!_accountPreferenceSavePending && !_accountPreferenceSaveInProgress && !_accountPreferenceSaveFailed)
        {
            RefreshTargetBPDisplay();
        }
    }

    /// <summary>
    /// With several practices the practice picker row is shown and the panel is 28 pixels taller,
    /// moving the Site ID and credential rows down by 28, e.g. TextUsername at 69 instead of 41.
    /// </summary>
    private void UpdateCurrentPracticeDisplay()
    {
        var hasMultiplePractices = Settings.Current.HasMultiplePractices;
        LabelCurrentPractice.Visible = hasMultiplePractices;
        ComboCurrentPractice.Visible = hasMultiplePractices;
        if (hasMultiplePractices)
        {
            PanelSettings.Height = 148;
            LabelUsername.Top = 80;
            TextUsername.Top = 69;
            LabelPassword.Top = 119;
            TextPassword.Top = 108;
        }
        else
        {
            PanelSettings.Height = 120;
            LabelUsername.Top = 52;
            TextUsername.Top = 41;
            LabelPassword.Top = 91;
            TextPassword.Top = 80;
        }
    }

    /// <summary>
    /// Joins the non-blank parts with spaces; e.g. title Dr, first name Sam and a blank surname
    /// give Dr Sam, and all blank shows Not logged in.
    /// </summary>
    private void UpdateClinicianDetailsDisplay()
    {
        var parts = new[]
        {
            Settings.Current.CurrentClinicianTitle,
            Settings.Current.CurrentClinicianFirstName,
            Settings.Current.CurrentClinicianSurname
        }.Where(part => !string.IsNullOrWhiteSpace(part));

        var fullName = string.Join(" ", parts);
        LabelLoggedInUserValue.Text = string.IsNullOrWhiteSpace(fullName) ? "Not logged in" : fullName;
    }

    /// <summary>
    /// Rebuilds the practice picker under _updatingPracticeSelection, so rebinding neither switches
    /// practice nor marks a change.
    /// </summary>
    private void PopulateAvailablePractices()
    {
        _updatingPracticeSelection = true;
        try
        {
            // Cached demographics are read from disk only when none are in memory and Settings
            // reports several practices.
            var demographics = NotificationIcon.ClinicianDemographics;
            if (demographics == null && Settings.Current.HasMultiplePractices)
            {
                demographics = ClinicianDemographicsStore.TryLoad();
            }

            var practiceItems = new List<PracticeListItem>();
            if (demographics?.Practices?.Count > 0)
            {
                practiceItems.AddRange(demographics.Practices.Select(practice => new PracticeListItem
                {
                    Id = practice.Id,
                    OdsCode = practice.OdsCode,
                    DefaultTargetSystolic = practice.DefaultTargetSystolic,
                    DefaultTargetDiastolic = practice.DefaultTargetDiastolic,
                    TargetBpOverAge = practice.TargetBpOverAge,
                    OverAgeTargetSystolic = practice.OverAgeTargetSystolic,
                    OverAgeTargetDiastolic = practice.OverAgeTargetDiastolic,
                    Display = string.IsNullOrWhiteSpace(practice.OdsCode)
                        ? practice.Name
                        : $"{practice.Name} ({practice.OdsCode})"
                }));
            }
            else if (!string.IsNullOrWhiteSpace(Settings.Current.CurrentPractice?.Name) ||
                     !string.IsNullOrWhiteSpace(Settings.Current.CurrentPractice?.OdsCode))
            {
                // Without demographics, the current practice alone is listed when it has a name or
                // a code.
                practiceItems.Add(new PracticeListItem
                {
                    Id = Settings.Current.CurrentPractice.Id,
                    OdsCode = Settings.Current.CurrentPractice.OdsCode,
                    DefaultTargetSystolic = Settings.Current.CurrentPractice.DefaultTargetSystolic,
                    DefaultTargetDiastolic = Settings.Current.CurrentPractice.DefaultTargetDiastolic,
                    TargetBpOverAge = Settings.Current.CurrentPractice.TargetBpOverAge,
                    OverAgeTargetSystolic = Settings.Current.CurrentPractice.OverAgeTargetSystolic,
                    OverAgeTargetDiastolic = Settings.Current.CurrentPractice.OverAgeTargetDiastolic,
                    Display = string.IsNullOrWhiteSpace(Settings.Current.CurrentPractice.OdsCode)
                        ? Settings.Current.CurrentPractice.Name
                        : $"{Settings.Current.CurrentPractice.Name} ({Settings.Current.CurrentPractice.OdsCode})"
                });
            }

            // DataSource is cleared before the members are set, so the new list binds with Display
            // shown and Id as the value.
            ComboCurrentPractice.DataSource = null;
            ComboCurrentPractice.DisplayMember = nameof(PracticeListItem.Display);
            ComboCurrentPractice.ValueMember = nameof(PracticeListItem.Id);
            ComboCurrentPractice.DataSource = practiceItems;
            // The picker is enabled only when there is more than one practice to choose from.
            ComboCurrentPractice.Enabled = practiceItems.Count > 1;

            if (practiceItems.Count > 0)
            {
                // Keeps the current practice selected by a case-insensitive Id match, falling back
                // to the first entry.
                var selected = practiceItems.FirstOrDefault(practice =>
                    string.Equals(practice.Id, Settings.Current.CurrentPractice?.Id, StringComparison.OrdinalIgnoreCase)) ??
                    practiceItems.First();
                ComboCurrentPractice.SelectedValue = selected.Id;
            }

            // Every practice is listed one per line in the label, which is then resized to fit.
            LabelAvailablePracticesValue.Text = practiceItems.Count > 0
                ? string.Join(Environment.NewLine, practiceItems.Select(practice => practice.Display))
                : "No practices loaded";
            UpdateAvailablePracticesLayout();
        }
        finally
        {
            _updatingPracticeSelection = false;
        }
    }

    /// <summary>
    /// Measures the wrapped list at the label's width, then sizes the label and panel. E.g. a
    /// measured height of 70 gives a label of 72; its bottom at 39 + 72 = 111 plus 9 padding makes
    /// the panel 120, above the 100 minimum. A single short line stays at 52 and 100.
    /// </summary>
    private void UpdateAvailablePracticesLayout()
    {
        var practiceListSize = TextRenderer.MeasureText(
            LabelAvailablePracticesValue.Text,
            LabelAvailablePracticesValue.Font,
            new Size(LabelAvailablePracticesValue.Width, int.MaxValue),
            TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
        var practiceListHeight = Math.Max(AvailablePracticesValueBaseHeight, practiceListSize.Height + 2);
        LabelAvailablePracticesValue.Height = practiceListHeight;
        panelAccount.Height = Math.Max(AccountPanelBaseHeight,
            LabelAvailablePracticesValue.Bottom + AccountPanelBottomPadding);
    }

    /// <summary>
    /// Binding item for the practice picker; it carries the practice's target BP values so a switch
    /// can pass them to SetCurrentPractice.
    /// </summary>
    private sealed class PracticeListItem
    {
        public string Id { get; set; }
        public string Display { get; set; }
        public string OdsCode { get; set; }
        public int? DefaultTargetSystolic { get; set; }
        public int? DefaultTargetDiastolic { get; set; }
        public int? TargetBpOverAge { get; set; }
        public int? OverAgeTargetSystolic { get; set; }
        public int? OverAgeTargetDiastolic { get; set; }
    }

    /// <summary>
    /// Switches the current practice when the user picks another; it is ignored while the list is
    /// rebuilt or when the same Id is chosen again. Settings, the live clinical connection and the
    /// username are updated and saved, then GetCurrentPracticeOdsCodeEncAsync is awaited before the
    /// Site ID box is rewritten under the guard, so no restart is requested.
    /// </summary>
    private async void ComboCurrentPractice_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (_updatingPracticeSelection || ComboCurrentPractice.SelectedItem is not PracticeListItem selectedPractice)
        {
            return;
        }

        if (string.Equals(Settings.Current.CurrentPractice?.Id, selectedPractice.Id, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The name is recovered from the display text by stripping its code suffix.
        Settings.Current.SetCurrentPractice(
            selectedPractice.Id,
            ExtractPracticeName(selectedPractice.Display, selectedPractice.OdsCode),
            selectedPractice.OdsCode,
            selectedPractice.DefaultTargetSystolic,
            selectedPractice.DefaultTargetDiastolic,
            selectedPractice.TargetBpOverAge,
            selectedPractice.OverAgeTargetSystolic,
            selectedPractice.OverAgeTargetDiastolic);
        // Applied to the running connection so the switch takes effect without a restart.
        ApplyLivePracticeConfiguration();
        Settings.Current.User.Username = Settings.Current.SiteID;
        // Saved at once; a practice switch does not wait for the Save button.
        Settings.Current.Save(false);

        await Settings.Current.GetCurrentPracticeOdsCodeEncAsync();

        _updatingPracticeSelection = true;
        try
        {
            TextUsername.Text = Settings.Current.SiteID;
        }
        finally
        {
            _updatingPracticeSelection = false;
        }

        UpdateCurrentPracticeDisplay();
        RefreshTargetBPDisplay();
    }

    /// <summary>
    /// Points the running clinical manager's CDB and organisation keys at the new practice's
    /// OdsCode, with A prefixed on the organisation keys. Skipped when there are no manager
    /// settings or the type is not Emis.
    /// </summary>
    private void ApplyLivePracticeConfiguration()
    {
        if (NotificationIcon.Manager?.Settings == null)
        {
            return;
        }

        if (Settings.Current.SystemType != SystemType.Emis)
        {
            return;
        }

        var practiceOdsCode = Settings.Current.CurrentPractice.OdsCode;
        NotificationIcon.Manager.Settings["CDB"] = practiceOdsCode;
        NotificationIcon.Manager.Settings["tbReceivingOrganisation"] = "A" + practiceOdsCode;
        NotificationIcon.Manager.Settings["tbSendingOrganisation"] = "A" + practiceOdsCode;
    }

    /// <summary>
    /// Reverses the Display format; e.g. Practice One (P1) with code P1 gives Practice One. A
    /// display without that exact trailing suffix, or a blank code, is returned unchanged, and a
    /// null display gives an empty string.
    /// </summary>
    private static string ExtractPracticeName(string display, string odsCode)
    {
        if (string.IsNullOrWhiteSpace(display) || string.IsNullOrWhiteSpace(odsCode))
        {
            return display ?? string.Empty;
        }

        var suffix = $" ({odsCode})";
        return display.EndsWith(suffix, StringComparison.Ordinal)
            ? display[..^suffix.Length]
            : display;
    }

    /// <summary>
    /// Shows the clinician and site panel only for Emis, swaps the credential box, checks
    /// availability with a message, then records the change.
    /// </summary>
    private void EnableSaveSysType(object sender, EventArgs e)
    {
        SystemType selectedSystemType = (SystemType)ComboSystemType.SelectedValue;
        if (selectedSystemType == SystemType.Emis)
        {
            panelSiteDetails.Visible = true;
        }
        else
        {
            panelSiteDetails.Visible = false;
        }
        UpdateClinicalCredentialDisplay();
        CheckSelectedClinicalSystemAvailability(showMessage: true);
        forceConnectionStart = true;
        EnableSave(sender, e);
    }

    /// <summary>
    /// Only Emis is checked; every other type counts as available. Manager.IsAvailable supplies a
    /// reason when it fails, which is logged, and an exception while checking counts as
    /// unavailable. The outcome is stored in _selectedClinicalSystemAvailable, which gates Save.
    /// </summary>
    private bool CheckSelectedClinicalSystemAvailability(bool showMessage)
    {
        // A selection that is not a SystemType, such as before the combo is bound, is treated as
        // available.
        if (ComboSystemType.SelectedValue is not SystemType selectedSystemType ||
            selectedSystemType != SystemType.Emis)
        {
            _selectedClinicalSystemAvailable = true;
            return true;
        }

        try
        {
            _selectedClinicalSystemAvailable = Manager.IsAvailable(out string unavailableReason);
            if (_selectedClinicalSystemAvailable)
            {
                return true;
            }

            Log.Write(
                Microsoft.Extensions.Logging.LogLevel.Error,
                "EMIS cannot be selected because its COM component is unavailable. " + unavailableReason);
        }
        catch (Exception ex)
        {
            _selectedClinicalSystemAvailable = false;
            Log.Write(
                Microsoft.Extensions.Logging.LogLevel.Error,
                "EMIS cannot be selected because its COM component could not be checked. " + ex.Message);
        }

        // The message appears only when asked for; the result is returned either way.
        if (showMessage)
        {
            UiHelpers.ShowForegroundMessage(
                this,
                "EMIS doesn't appear to be installed on this machine.\r\r" +
                "Please choose a different Clinical System Type.",
                "EMIS Not Available",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }

        return false;
    }

    /// <summary>
    /// Uses the combo's selection, falling back to the saved type before the combo is bound.
    /// API-key types get an editable box filled from that type's stored APIKey, or empty; other
    /// types get the read-only machine GUID with the copy tooltip.
    /// </summary>
    private void UpdateClinicalCredentialDisplay()
    {
        var selectedSystemType = ComboSystemType.SelectedValue is SystemType comboValue
            ? comboValue
            : Settings.Current.SystemType;

        var usesApiKey = selectedSystemType == SystemType.Semble || selectedSystemType == SystemType.Cliniko;

        if (usesApiKey)
        {
            // Reads the settings for the selected type, which can differ from the saved type while
            // the user is choosing.
            var clinicalSettings = Settings.Current.ClinicalGet(selectedSystemType);
            LabelPassword.Text = "API Key:";
            TextPassword.ReadOnly = false;
            TextPassword.Cursor = Cursors.IBeam;
            TextPassword.Text = clinicalSettings.ContainsKey("APIKey") ? clinicalSettings["APIKey"] : string.Empty;
            _machineGuidToolTip.SetToolTip(TextPassword, string.Empty);
            return;
        }

        var machineConfig = MachineLocalConfigStore.GetOrCreate();
        LabelPassword.Text = "LicenseKey:";
        TextPassword.Text = machineConfig.MachineGuid;
        TextPassword.ReadOnly = true;
        TextPassword.Cursor = Cursors.Hand;
        _machineGuidToolTip.SetToolTip(TextPassword, "Click to copy");
    }

    /// <summary>
    /// Adds any missing keys for the saved system type without overwriting existing values, and
    /// records the type's integer value under SystemType.
    /// </summary>
    private void EnsureClinicalSettingsDefaults()
    {
        var settings = Settings.Current.ClinicalGet();
        settings["SystemType"] = ((int)Settings.Current.SystemType).ToString();

        if (!settings.ContainsKey("tbUsername"))
        {
            settings["tbUsername"] = string.Empty;
        }

        if (Settings.Current.SystemType == SystemType.Semble)
        {
            if (!settings.ContainsKey("tbWebServerAddress"))
            {
                settings["tbWebServerAddress"] = "open.semble.io";
            }

            if (!settings.ContainsKey("APIKey"))
            {
                settings["APIKey"] = string.Empty;
            }
        }
        else if (Settings.Current.SystemType == SystemType.Cliniko)
        {
            if (!settings.ContainsKey("tbWebServerAddress"))
            {
                settings["tbWebServerAddress"] = string.Empty;
            }

            if (!settings.ContainsKey("APIKey"))
            {
                settings["APIKey"] = string.Empty;
            }
            if (!settings.ContainsKey("UserAgent"))
            {
                settings["UserAgent"] = "SolneTo (support@clinic-helpdesk.example)";
            }
            if (!settings.ContainsKey("TreatmentNoteTemplateID"))
            {
                settings["TreatmentNoteTemplateID"] = string.Empty;
            }
        }

        Settings.Current.ClinicalSet(settings);
    }

    /// <summary>
    ///     When any value has changed, enable saving
    /// </summary>
    private void EnableSave(object sender, EventArgs e)
    {
        // Changes made by code while any guard flag is up are ignored; anything else is a user
        // edit that needs a restart.
        if (_initialising || _updatingTargetBP || _updatingAdvanced || _updatingSyncedPreferences || _updatingPracticeSelection)
        {
            return;
        }

        _restartRequiredChanges = true;
        UpdateSaveButtonState();
    }

    /// <summary>
    /// Save is enabled only when the selected system is available, no upload is queued or running,
    /// and there is something to do: a restart change, a failed upload to retry or a failed load to
    /// retry. The button labels are reset each time.
    /// </summary>
    private void UpdateSaveButtonState()
    {
        var preferenceSaveBlocksAction = _accountPreferenceSavePending || _accountPreferenceSaveInProgress;
        ButtonSave.Text = "Save";
        ButtonSave.Enabled = _selectedClinicalSystemAvailable
            && !preferenceSaveBlocksAction
            && (_restartRequiredChanges || _accountPreferenceSaveFailed || _accountPreferenceLoadFailed);
        ButtonCancel.Text = "Close";
    }

    /// <summary>
    /// Binds every SystemType value; if selecting the saved type throws, None is selected instead.
    /// </summary>
    private void PopulateSiteType()
    {
        ComboSystemType.DataSource = Enum.GetValues(typeof(SystemType));
        try
        {
            ComboSystemType.SelectedItem = Settings.Current.SystemType;
        }
        catch
        {
            ComboSystemType.SelectedItem = SystemType.None;
        }
    }
    /// <summary>
    /// Loads the advanced settings under _updatingAdvanced so their handlers neither save nor mark
    /// changes, then refreshes the dependent labels, the account display and the target BP. The
    /// cached clinician and site lists are loaded only when the clinician cache file exists.
    /// </summary>
    private void PopulateAdvanced()
    {
        _updatingAdvanced = true;
        TextServer.Text = Settings.Current.Server.URL;
        CheckBoxLogToFile.Checked = Settings.Current.LogFile;
        toggleFloatingOrientation.Checked = Settings.Current.FloatingBarVertical;
        toggleOpenPelsaRoInViewer.Checked = Settings.Current.OpenPelsaRoInViewer;
        panelOpenPelsaRo.Visible = IsOpenPelsaRoInViewerSettingVisible();
        CheckBoxDebug.Checked = Settings.Current.Debug;
        CheckBoxClinDebug.Checked = Settings.Current.ClinicalDebugEnabled;
        // Checked regardless of Settings.
        CheckBoxKeepAlive.Checked = true;
        _updatingAdvanced = false;
        UpdateAuthButtonState();
        UpdateOrientationStatusLabel();
        UpdateOpenPelsaRoStatusLabel();
        UpdateAdvancedLabel();
        UpdateDebugStatusText();
        UpdateClinicianDetailsDisplay();
        PopulateAvailablePractices();
        RefreshTargetBPDisplay();

        if (!ActiveUsersFileExists) return;

        PopulateActiveUsers();
        PopulateSites();
    }

    /// <summary>
    /// Returns true, so the open-in panel is shown.
    /// </summary>
    private bool IsOpenPelsaRoInViewerSettingVisible()
    {
        return true;
    }

    /// <summary>
    /// The status label follows the toggle every time, but only a user change saves the orientation
    /// locally and applies it to the floating bar.
    /// </summary>
    private void ToggleFloatingOrientation_CheckedChanged(object sender, EventArgs e)
    {
        UpdateOrientationStatusLabel();
        if (_updatingAdvanced)
        {
            return;
        }

        var newValue = toggleFloatingOrientation.Checked;
        Settings.Current.FloatingBarVertical = newValue;
        Settings.Current.Save(forceConnection: false);
        WpfHost.SetFloatingBarOrientation(newValue);
    }

    private void UpdateOrientationStatusLabel()
    {
        labelOrientationStatus.Text = toggleFloatingOrientation.Checked ? "Vertical" : "Horizontal";
    }

    /// <summary>
    /// The label follows every time; a user change queues an account upload rather than a local
    /// save.
    /// </summary>
    private void ToggleOpenPelsaRoInViewer_CheckedChanged(object sender, EventArgs e)
    {
        UpdateOpenPelsaRoStatusLabel();
        if (_updatingAdvanced || _updatingSyncedPreferences)
        {
            return;
        }

        ScheduleSyncedPreferencesSave();
    }

    /// <summary>
    /// Rebuilds the orientation and open-in panels around code-built radio pairs, hiding the
    /// designer's toggles and status labels, then adds the sync status line and the medication
    /// import panel to the flow. With the research panel already added, index 3 puts the status
    /// line just after the site details panel, and index 6 puts the medication panel between the
    /// open-in panel and the target BP panel.
    /// </summary>
    private void InitialiseSyncedPreferencesPanel()
    {
        labelOrientation.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        labelOrientation.Location = new Point(5, 5);
        labelOrientation.Text = "Floating window orientation";
        labelOrientationStatus.Visible = false;
        toggleFloatingOrientation.Visible = false;
        panelOrientation.Size = new Size(393, 88);

        // The radios start from the locally saved values; the server's values replace them once
        // preferences load.
        _radioFloatingWindowHorizontal = new RadioButton
        {
            AutoSize = true,
            Checked = !Settings.Current.FloatingBarVertical,
            Location = new Point(20, 32),
            Text = "Horizontal"
        };
        _radioFloatingWindowVertical = new RadioButton
        {
            AutoSize = true,
            Checked = Settings.Current.FloatingBarVertical,
            Location = new Point(20, 60),
            Text = "Vertical"
        };
        _radioFloatingWindowHorizontal.CheckedChanged += FloatingWindowOrientation_CheckedChanged;
        _radioFloatingWindowVertical.CheckedChanged += FloatingWindowOrientation_CheckedChanged;
        panelOrientation.Controls.Add(_radioFloatingWindowHorizontal);
        panelOrientation.Controls.Add(_radioFloatingWindowVertical);

        labelOpenPelsaRo.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        labelOpenPelsaRo.Location = new Point(5, 5);
        labelOpenPelsaRo.Text = "Open PelsaRo in";
        labelOpenPelsaRoStatus.Visible = false;
        toggleOpenPelsaRoInViewer.Visible = false;
        panelOpenPelsaRo.Size = new Size(393, 88);

        _radioOpenPelsaRoInViewer = new RadioButton
        {
            AutoSize = true,
            Checked = Settings.Current.OpenPelsaRoInViewer,
            Location = new Point(20, 32),
            Text = "Viewer"
        };
        _radioOpenPelsaRoInBrowser = new RadioButton
        {
            AutoSize = true,
            Checked = !Settings.Current.OpenPelsaRoInViewer,
            Location = new Point(20, 60),
            Text = "Browser"
        };
        _radioOpenPelsaRoInViewer.CheckedChanged += SyncedPreference_CheckedChanged;
        _radioOpenPelsaRoInBrowser.CheckedChanged += SyncedPreference_CheckedChanged;
        panelOpenPelsaRo.Controls.Add(_radioOpenPelsaRoInViewer);
        panelOpenPelsaRo.Controls.Add(_radioOpenPelsaRoInBrowser);

        var syncedPreferencesPanel = new Panel
        {
            Name = "panelSyncedPreferencesStatus",
            Size = new Size(393, 30),
            Margin = new Padding(3, 0, 3, 0)
        };

        var panelMedicationImportPreference = new Panel
        {
            Name = "panelMedicationImportPreference",
            Size = new Size(393, 88),
            Margin = new Padding(3, 0, 3, 0)
        };

        var labelMedicationImportPreference = new Label
        {
            AutoSize = true,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            Location = new Point(5, 5),
            Text = "Medication import default"
        };

        _radioImportAsExistingMedication = new RadioButton
        {
            AutoSize = true,
            Location = new Point(20, 32),
            Text = "Add as Existing Rx"
        };

        // New Rx stays checked until the account preference loads.
        _radioImportAsNewPrescription = new RadioButton
        {
            AutoSize = true,
            Checked = true,
            Location = new Point(20, 60),
            Text = "Add as New Rx"
        };

        // The status line tracks load and save progress; this is the signed-out wording.
        _labelSyncedPreferencesStatus = new Label
        {
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Location = new Point(5, 5),
            Text = "Sign in to sync account preferences across devices"
        };

        _radioImportAsExistingMedication.CheckedChanged += SyncedPreference_CheckedChanged;
        _radioImportAsNewPrescription.CheckedChanged += SyncedPreference_CheckedChanged;

        syncedPreferencesPanel.Controls.Add(_labelSyncedPreferencesStatus);
        panelMedicationImportPreference.Controls.Add(labelMedicationImportPreference);
        panelMedicationImportPreference.Controls.Add(_radioImportAsExistingMedication);
        panelMedicationImportPreference.Controls.Add(_radioImportAsNewPrescription);

        FlowLayoutSettings.Controls.Add(syncedPreferencesPanel);
        FlowLayoutSettings.Controls.SetChildIndex(syncedPreferencesPanel, 3);
        FlowLayoutSettings.Controls.Add(panelMedicationImportPreference);
        FlowLayoutSettings.Controls.SetChildIndex(panelMedicationImportPreference, 6);

        _machineGuidToolTip.SetToolTip(
            panelOpenPelsaRo,
            "This preference is saved to your PelsaRo account and used across devices");
    }

    /// <summary>
    /// Replaces the designer's Sys and Dia labels and Local checkbox with a practice-or-personal
    /// radio pair and moves the two boxes onto the personal row. The boxes are rewired from
    /// EnableSave to PersonalTargetBP_TextChanged, so target edits upload instead of needing a
    /// restart; RefreshTargetBPDisplay later puts the real practice target in the radio text.
    /// </summary>
    private void InitialiseTargetBPPreferencePanel()
    {
        labelTargetBP.Visible = true;
        labelTargetBP.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        labelTargetBP.Location = new Point(5, 5);
        labelTargetBP.Text = "Default target BP";
        labelTargetSystolic.Visible = false;
        labelTargetDiastolic.Visible = false;
        CheckBoxUseLocalTargetBP.Visible = false;
        panelTargetBP.Size = new Size(393, 98);

        _radioUsePracticeTarget = new RadioButton
        {
            AutoSize = true,
            Checked = true,
            Location = new Point(20, 31),
            Text = "Follow practice target: 135/85 (Recommended)"
        };
        _radioUsePersonalTarget = new RadioButton
        {
            AutoSize = true,
            Location = new Point(20, 64),
            Text = "Use my target:"
        };
        textTargetSystolic.Location = new Point(160, 61);
        textTargetDiastolic.Location = new Point(225, 61);
        textTargetSystolic.TextChanged -= EnableSave;
        textTargetDiastolic.TextChanged -= EnableSave;
        textTargetSystolic.TextChanged += PersonalTargetBP_TextChanged;
        textTargetDiastolic.TextChanged += PersonalTargetBP_TextChanged;

        var labelTargetSeparator = new Label
        {
            AutoSize = true,
            Location = new Point(212, 65),
            Text = "/"
        };

        _radioUsePracticeTarget.CheckedChanged += TargetBPPreference_CheckedChanged;
        _radioUsePersonalTarget.CheckedChanged += TargetBPPreference_CheckedChanged;
        panelTargetBP.Controls.Add(_radioUsePracticeTarget);
        panelTargetBP.Controls.Add(_radioUsePersonalTarget);
        panelTargetBP.Controls.Add(labelTargetSeparator);

        _machineGuidToolTip.SetToolTip(
            panelTargetBP,
            "Your selection and personal target are saved to your PelsaRo account and used across devices");
    }

    /// <summary>
    /// Both radios of a pair raise CheckedChanged on one click; the debounce timer merges them into
    /// one upload.
    /// </summary>
    private void SyncedPreference_CheckedChanged(object sender, EventArgs e)
    {
        if (!_updatingSyncedPreferences)
        {
            ScheduleSyncedPreferencesSave();
        }
    }

    /// <summary>
    /// Reacts only to the radio that became checked, so one click applies once. A user change moves
    /// the floating bar at once; the upload is scheduled in either case, and
    /// ScheduleSyncedPreferencesSave itself drops changes made while loading.
    /// </summary>
    private void FloatingWindowOrientation_CheckedChanged(object sender, EventArgs e)
    {
        if (sender is not RadioButton radio || !radio.Checked)
        {
            return;
        }

        if (!_updatingSyncedPreferences)
        {
            WpfHost.SetFloatingBarOrientation(_radioFloatingWindowVertical.Checked);
        }

        ScheduleSyncedPreferencesSave();
    }

    /// <summary>
    /// Only edits to the personal target upload; text set by code, or changed while the practice
    /// target is selected, is ignored.
    /// </summary>
    private void PersonalTargetBP_TextChanged(object sender, EventArgs e)
    {
        if (_updatingTargetBP || !_radioUsePersonalTarget.Checked)
        {
            return;
        }

        ScheduleSyncedPreferencesSave();
    }

    /// <summary>
    /// Marks an upload as queued and restarts the 700 ms timer, so a burst of edits uploads once
    /// after the last one. It does nothing before preferences load or while code is changing
    /// controls. Clearing Failed lets a new edit replace an earlier failure.
    /// </summary>
    private void ScheduleSyncedPreferencesSave()
    {
        if (!_syncedPreferencesLoaded || _updatingSyncedPreferences || _updatingTargetBP)
        {
            return;
        }

        _accountPreferenceSavePending = true;
        _accountPreferenceSaveFailed = false;
        _labelSyncedPreferencesStatus.Text = "Saving account preferences...";
        _accountPreferenceSaveTimer.Stop();
        _accountPreferenceSaveTimer.Start();
        UpdateSaveButtonState();
    }

    /// <summary>
    /// Stops the timer before uploading so it does not tick again during the await; a new edit
    /// starts it again.
    /// </summary>
    private async void AccountPreferenceSaveTimer_Tick(object sender, EventArgs e)
    {
        _accountPreferenceSaveTimer.Stop();
        await PersistSyncedPreferencesAsync(false);
    }

    /// <summary>
    /// Uploads repeatedly until nothing is queued, because an edit made during one upload sets
    /// Pending again. Returns false at the first failed upload and leaves the failure flags for the
    /// caller.
    /// </summary>
    private async Task<bool> FlushSyncedPreferencesAsync(bool showFailureMessage)
    {
        do
        {
            if (!await PersistSyncedPreferencesAsync(showFailureMessage))
            {
                return false;
            }
        }
        while (_accountPreferenceSavePending);

        return true;
    }

    /// <summary>
    /// Resets every sync flag, disables the synced controls and, when logged in, fetches the
    /// account preferences. On failure Save becomes the retry; on success the values are applied
    /// under _updatingSyncedPreferences and _updatingAdvanced, so applying them schedules no
    /// upload, and the controls are enabled again.
    /// </summary>
    private async Task RefreshSyncedPreferencesAsync()
    {
        var loggedIn = IsLoggedIn();
        _accountPreferenceSaveTimer.Stop();
        _accountPreferenceSavePending = false;
        _accountPreferenceSaveFailed = false;
        _accountPreferenceLoadFailed = false;
        _syncedPreferencesLoaded = false;
        _radioImportAsExistingMedication.Enabled = false;
        _radioImportAsNewPrescription.Enabled = false;
        _radioFloatingWindowHorizontal.Enabled = false;
        _radioFloatingWindowVertical.Enabled = false;
        _radioOpenPelsaRoInViewer.Enabled = false;
        _radioOpenPelsaRoInBrowser.Enabled = false;
        _radioUsePracticeTarget.Enabled = false;
        _radioUsePersonalTarget.Enabled = false;
        textTargetSystolic.Enabled = false;
        textTargetDiastolic.Enabled = false;
        toggleOpenPelsaRoInViewer.Enabled = false;
        _labelSyncedPreferencesStatus.Text = loggedIn
            ? "Loading account preferences..."
            : "Sign in to sync account preferences across devices";
        UpdateSaveButtonState();

        if (!loggedIn)
        {
            UpdateSaveButtonState();
            return;
        }

        var result = await WebAPI.SyncClinicianPreferences();
        if (!result.Success)
        {
            _accountPreferenceLoadFailed = true;
            _labelSyncedPreferencesStatus.Text = "Unable to load account preferences — select Save to retry";
            UpdateSaveButtonState();
            return;
        }

        _updatingSyncedPreferences = true;
        _updatingAdvanced = true;
        try
        {
            _radioImportAsExistingMedication.Checked =
                result.Data.DefaultMedicationImportMode == MedicationImportMode.ExistingMedication;
            _radioImportAsNewPrescription.Checked =
                result.Data.DefaultMedicationImportMode == MedicationImportMode.NewPrescription;
            _radioFloatingWindowHorizontal.Checked = !result.Data.FloatingWindowVertical;
            _radioFloatingWindowVertical.Checked = result.Data.FloatingWindowVertical;
            _radioOpenPelsaRoInViewer.Checked = result.Data.OpenPelsaRoInViewer;
            _radioOpenPelsaRoInBrowser.Checked = !result.Data.OpenPelsaRoInViewer;
            toggleOpenPelsaRoInViewer.Checked = result.Data.OpenPelsaRoInViewer;
            UpdateOpenPelsaRoStatusLabel();
            // The target BP display is read from Settings by RefreshTargetBPDisplay, not from
            // result.Data.
            RefreshTargetBPDisplay();
            _labelSyncedPreferencesStatus.Text = "Saved across your devices";
            _syncedPreferencesLoaded = true;
            _radioImportAsExistingMedication.Enabled = true;
            _radioImportAsNewPrescription.Enabled = true;
            _radioFloatingWindowHorizontal.Enabled = true;
            _radioFloatingWindowVertical.Enabled = true;
            _radioOpenPelsaRoInViewer.Enabled = true;
            _radioOpenPelsaRoInBrowser.Enabled = true;
            _radioUsePracticeTarget.Enabled = true;
            _radioUsePersonalTarget.Enabled = true;
            textTargetSystolic.Enabled = true;
            textTargetDiastolic.Enabled = true;
            toggleOpenPelsaRoInViewer.Enabled = true;
            _accountPreferenceSavePending = false;
            _accountPreferenceSaveFailed = false;
            _accountPreferenceLoadFailed = false;
            UpdateSaveButtonState();
        }
        finally
        {
            _updatingAdvanced = false;
            _updatingSyncedPreferences = false;
        }
    }

    /// <summary>
    /// Uploads the current selections under the semaphore. Pending is cleared on entry, so an edit
    /// made while the request is awaited sets it again and the finally block restarts the timer.
    /// When signed out or not yet loaded it returns true without uploading, and a personal target
    /// with a missing or zero value fails without calling the server.
    /// </summary>
    private async Task<bool> PersistSyncedPreferencesAsync(bool showFailureMessage)
    {
        // Waits for any running upload to finish first, so a flush and a timer upload do not
        // overlap.
        await _accountPreferenceSaveLock.WaitAsync();
        _accountPreferenceSaveTimer.Stop();
        _accountPreferenceSavePending = false;

        if (!IsLoggedIn() || !_syncedPreferencesLoaded)
        {
            _accountPreferenceSaveLock.Release();
            UpdateSaveButtonState();
            return true;
        }

        // InProgress keeps Save disabled while the request is awaited.
        _accountPreferenceSaveInProgress = true;
        _accountPreferenceSaveFailed = false;
        _labelSyncedPreferencesStatus.Text = "Saving account preferences...";
        UpdateSaveButtonState();
        try
        {
            var importMode = _radioImportAsExistingMedication.Checked
                ? MedicationImportMode.ExistingMedication
                : MedicationImportMode.NewPrescription;
            var usePersonalTargetBp = _radioUsePersonalTarget.Checked;
            // Blank, non-numeric or non-positive text gives null; e.g. 0 or an empty box both fail
            // the personal-target check below.
            int? personalTargetSystolic = int.TryParse(textTargetSystolic.Text, out var systolic) && systolic > 0
                ? systolic
                : null;
            int? personalTargetDiastolic = int.TryParse(textTargetDiastolic.Text, out var diastolic) && diastolic > 0
                ? diastolic
                : null;
            // A half-entered personal target is rejected here rather than sent with a null value.
            if (usePersonalTargetBp && (personalTargetSystolic == null || personalTargetDiastolic == null))
            {
                _accountPreferenceSaveFailed = true;
                _labelSyncedPreferencesStatus.Text = "Enter both values to save your personal target";
                if (showFailureMessage)
                {
                    UiHelpers.ShowForegroundMessage(
                        this,
                        "Enter both systolic and diastolic values for your target BP.",
                        "Target BP Required",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }

                // The finally block still runs, clearing InProgress and releasing the semaphore.
                return false;
            }

            var result = await WebAPI.UpdateClinicianPreferences(
                importMode,
                _radioOpenPelsaRoInViewer.Checked,
                _radioFloatingWindowVertical.Checked,
                usePersonalTargetBp,
                personalTargetSystolic,
                personalTargetDiastolic);
            if (result.Success)
            {
                _labelSyncedPreferencesStatus.Text = "Saved across your devices";
                return true;
            }

            HandleSyncedPreferenceSaveFailure(showFailureMessage);
            return false;
        }
        catch (Exception ex)
        {
            Log.Write(Microsoft.Extensions.Logging.LogLevel.Warning,
                "Account preference save failed. " + ex.Message);
            HandleSyncedPreferenceSaveFailure(showFailureMessage);
            return false;
        }
        finally
        {
            _accountPreferenceSaveInProgress = false;
            _accountPreferenceSaveLock.Release();
            UpdateSaveButtonState();
            // An edit during the request queued another upload, so the timer is restarted to send
            // it.
            if (_accountPreferenceSavePending)
            {
                _accountPreferenceSaveTimer.Stop();
                _accountPreferenceSaveTimer.Start();
            }
        }
    }

    /// <summary>
    /// Setting Failed keeps Save enabled as a retry and makes closing flush again; the message box
    /// appears only for flushes from Save or closing, not for timer uploads.
    /// </summary>
    private void HandleSyncedPreferenceSaveFailure(bool showFailureMessage)
    {
        _accountPreferenceSaveFailed = true;
        _labelSyncedPreferencesStatus.Text = "Unable to save account preferences — select Save to retry";
        if (showFailureMessage)
        {
            UiHelpers.ShowForegroundMessage(
                this,
                "Unable to save account preferences. Please check your connection and try again.",
                "Settings Not Saved",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    private void UpdateOpenPelsaRoStatusLabel()
    {
        labelOpenPelsaRoStatus.Text = toggleOpenPelsaRoInViewer.Checked ? "Viewer" : "Browser";
    }

    /// <summary>
    /// Debug is saved at once without a restart; the label and folder buttons follow the box even
    /// while loading.
    /// </summary>
    private void CheckBoxDebug_CheckedChanged(object sender, EventArgs e)
    {
        UpdateDebugStatusText();
        if (_updatingAdvanced)
        {
            return;
        }

        Settings.Current.Debug = CheckBoxDebug.Checked;
        Settings.Current.Save(forceConnection: false);
    }

    private void UpdateDebugStatusText()
    {
        CheckBoxDebug.Text = CheckBoxDebug.Checked ? "Debug (enabled)" : "Debug (disabled)";
        UpdateDebugFolderButtonsVisibility();
    }

    /// <summary>
    /// The two folder buttons are visible only while Debug is checked.
    /// </summary>
    private void UpdateDebugFolderButtonsVisibility()
    {
        bool showDebugButtons = CheckBoxDebug.Checked;
        ButtonOpenAppData.Visible = showDebugButtons;
        ButtonOpenProgramData.Visible = showDebugButtons;
    }

    /// <summary>
    /// Called from Save_Action, and acts only with the personal target selected. Each box is copied
    /// only when it holds a positive number, so an invalid box keeps the previous value, and a
    /// missing stored target starts from a new TTargetBP.
    /// </summary>
    private void SaveDefaultTargetBPSettings()
    {
        if (!_radioUsePersonalTarget.Checked)
        {
            return;
        }

        var targetBP = Settings.Current.DefaultPatientTargetBP ?? new Settings.TTargetBP();
        if (int.TryParse(textTargetSystolic.Text, out var systolic) && systolic > 0)
        {
            targetBP.Systolic = systolic;
        }

        if (int.TryParse(textTargetDiastolic.Text, out var diastolic) && diastolic > 0)
        {
            targetBP.Diastolic = diastolic;
        }

        Settings.Current.DefaultPatientTargetBP = targetBP;
    }

    private void CheckBoxUseLocalTargetBP_CheckedChanged(object sender, EventArgs e)
    {
    }

    /// <summary>
    /// Makes the boxes editable with a window background for a personal target and read-only grey
    /// otherwise, then queues an upload.
    /// </summary>
    private void TargetBPPreference_CheckedChanged(object sender, EventArgs e)
    {
        if (_updatingTargetBP)
        {
            return;
        }

        var usePersonalTargetOverride = _radioUsePersonalTarget.Checked;
        textTargetSystolic.ReadOnly = !usePersonalTargetOverride;
        textTargetDiastolic.ReadOnly = !usePersonalTargetOverride;
        textTargetSystolic.BackColor = usePersonalTargetOverride ? SystemColors.Window : SystemColors.Control;
        textTargetDiastolic.BackColor = usePersonalTargetOverride ? SystemColors.Window : SystemColors.Control;
        ScheduleSyncedPreferencesSave();
    }

    /// <summary>
    /// Shows the practice target in the practice radio's text and the personal target in the boxes,
    /// under _updatingTargetBP so these writes neither mark a restart nor queue an upload.
    /// </summary>
    private void RefreshTargetBPDisplay()
    {
        _updatingTargetBP = true;
        try
        {
            var personalTarget = Settings.Current.GetPersonalTargetBP();
            var practiceTarget = Settings.Current.GetPracticeTargetBP();
            var usePersonalTargetOverride = Settings.Current.UsePersonalTargetBPOverride;
            _radioUsePracticeTarget.Text = $"Follow practice target: {practiceTarget.Systolic}/{practiceTarget.Diastolic} (Recommended)";
            _radioUsePracticeTarget.Checked = !usePersonalTargetOverride;
            _radioUsePersonalTarget.Checked = usePersonalTargetOverride;
            textTargetSystolic.ReadOnly = !usePersonalTargetOverride;
            textTargetDiastolic.ReadOnly = !usePersonalTargetOverride;
            textTargetSystolic.BackColor = usePersonalTargetOverride ? SystemColors.Window : SystemColors.Control;
            textTargetDiastolic.BackColor = usePersonalTargetOverride ? SystemColors.Window : SystemColors.Control;
            textTargetSystolic.Text = personalTarget.Systolic.ToString();
            textTargetDiastolic.Text = personalTarget.Diastolic.ToString();
        }
        finally
        {
            _updatingTargetBP = false;
        }
    }

    /// <summary>
    /// Blocks every typed character except digits and control keys such as Backspace; the
    /// designer's MaxLength of 3 limits the length.
    /// </summary>
    private void TargetBPTextBox_KeyPress(object sender, KeyPressEventArgs e)
    {
        if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Asks for a test patient number with spaces removed, shows the splash, then asks the clinical
    /// manager for clinicians and sites for that patient. Non-empty results replace the lists, are
    /// cached to disk and rebound, while empty ones leave the previous lists. A failed clinician
    /// lookup skips the site lookup and shows a hint chosen from the error text.
    /// </summary>
    private void GetActiveUsersList()
    {
        var username = InputBox.AskValue(this, "Site Details", "Please enter the EMIS Number of a Test Patient at this Practice:", "");
        // Cancelling or entering nothing stops before the splash is shown.
        if (string.IsNullOrEmpty(username)) return;
        Splash.ShowSplashScreen();
        buttonRefresh.Enabled = false;
        username = username.Replace(" ", "");
        // The call is not awaited, so it runs on the UI thread with the splash as the only
        // feedback.
        var result = NotificationIcon.Manager.GetUsers(username);
        if (result?.Success == true)
        {
            if (result.Data.Count > 0)
            {
                GPUsersList = result.Data;
                SaveGPList();
                PopulateActiveUsers();
                buttonRefresh.Enabled = true;
            }
            var siteLoadResult = NotificationIcon.Manager.GetSiteList(username);
            if (siteLoadResult?.Success == true)
            {
                if (siteLoadResult.Data.Count > 0)
                {
                    SiteList = siteLoadResult.Data;
                    SaveSiteList();
                    PopulateSites();
                    buttonRefresh.Enabled = true;
                }
            }
            else
            {
                Log.Write(Microsoft.Extensions.Logging.LogLevel.Information, "Unable to load Site List from Clinical System. Error Message:" + siteLoadResult.ErrorMessage);
                var message = "Unable to load Site List from Clinical System.\r\rIf this problem persists please check our FAQs or raise a support ticket at faq.clinic-helpdesk.example or support@clinic-helpdesk.example";
                var title = "An Error Occured";
                UiHelpers.ShowForegroundWarning(this, message, title);
                buttonRefresh.Enabled = true;
            }
        }
        else
        {
            var resultMessage = string.Empty;
            var suggestTechSupport = true;
            // Later matches replace earlier hints: refused connections, timeouts and no selected
            // patient drop the support line, while access denied and unrecognised errors keep it.
            if (!string.IsNullOrEmpty(result.ErrorMessage))
            {
                if (result.ErrorMessage.IndexOf("target machine actively refused") != -1)
                {
                    resultMessage = "\r\rAre you currently logged in to your Clinical System?";
                    suggestTechSupport = false;
                }
                if (result.ErrorMessage.IndexOf("operation has timed out") != -1)
                {
                    resultMessage = "\r\rAre you currently logged in to your Clinical System?";
                    suggestTechSupport = false;
                }
                if (result.ErrorMessage.IndexOf("No patient currently selected") != -1)
                {
                    resultMessage = "\r\rIs there a patient selected in the Clinical System?";
                    suggestTechSupport = false;
                }
                if (result.ErrorMessage.IndexOf("Consumer Access Denied") != -1)
                {
                    resultMessage = "\r\rIs SolneTo enabled in the Clinical System?";
                    suggestTechSupport = true;
                }
            }
            if (suggestTechSupport)
            {
                resultMessage += "\r\rIf this problem persists please check our FAQs faq.clinic-helpdesk.example or email support@clinic-helpdesk.example";
            }
            Log.Write(Microsoft.Extensions.Logging.LogLevel.Information, "Unable to load GP List from Clinical System. Error Message:" + result.ErrorMessage);
            var message = "Unable to load GP List from Clinical System." + resultMessage;
            var title = "An Error Occured";
            UiHelpers.ShowForegroundWarning(this, message, title);
            buttonRefresh.Enabled = true;
        }
        // Also after lookups that succeed with empty lists, so the lists can be asked for again.
        buttonRefresh.Enabled = true;
        Splash.CloseForm();
    }

    /// <summary>
    /// Whether the clinician cache file exists; PopulateAdvanced loads both caches only when it
    /// does.
    /// </summary>
    private bool ActiveUsersFileExists => File.Exists(ActiveUsersFile);

    private bool SitesFileExists => File.Exists(ActiveUsersFile);
    /// <summary>
    /// Writes the clinician list as indented JSON, creating the folder first; a failure is logged
    /// and shown, and the in-memory list is kept.
    /// </summary>
    private void SaveGPList()
    {
        try
        {
            var fi = new FileInfo(ActiveUsersFile);
            fi.Directory.Create(); // If the directory already exists, this method does nothing.
            File.WriteAllText(fi.FullName, JsonConvert.SerializeObject(GPUsersList, Formatting.Indented));
        }
        catch (Exception ex)
        {
            Log.Write(Microsoft.Extensions.Logging.LogLevel.Information, "Unable to save GP List. Error Message:" + ex.Message);
            var message = "Unable to save GP List.\r\rIf this problem persists please check our FAQs or raise a support ticket at faq.clinic-helpdesk.example or support@clinic-helpdesk.example";
            var title = "An Error Occured";
            UiHelpers.ShowForegroundWarning(this, message, title);
        }
    }

    /// <summary>
    /// Same as SaveGPList for the site list and its own file.
    /// </summary>
    private void SaveSiteList()
    {
        try
        {
            var fi = new FileInfo(SitesFile);
            fi.Directory.Create(); // If the directory already exists, this method does nothing.
            File.WriteAllText(fi.FullName, JsonConvert.SerializeObject(SiteList, Formatting.Indented));
        }
        catch (Exception ex)
        {
            Log.Write(Microsoft.Extensions.Logging.LogLevel.Information, "Unable to save Sites List. Error Message:" + ex.Message);
            var message = "Unable to save Sites List.\r\rIf this problem persists please check our FAQs or raise a support ticket at faq.clinic-helpdesk.example or support@clinic-helpdesk.example";
            var title = "An Error Occured";
            UiHelpers.ShowForegroundWarning(this, message, title);
        }
    }

    /// <summary>
    /// Reads the cached clinicians, binds those with both a name and a username as username-to-name
    /// pairs, and reselects the saved tbUsername. Two entries with the same username make
    /// Dictionary.Add throw, which the outer catch logs, leaving the combo unbound; a missing or
    /// unreadable file is likewise only logged.
    /// </summary>
    public void PopulateActiveUsers()
    {
        try
        {
            var loadString = File.ReadAllText(ActiveUsersFile);
            if (!string.IsNullOrEmpty(loadString))
            {
                GPUsersList = JsonConvert.DeserializeObject<List<GP>>(loadString);
                Dictionary<string, string> datasourceGPList = new();
                foreach (var user in GPUsersList)
                {
                    if (!string.IsNullOrEmpty(user.FullName) && !string.IsNullOrEmpty(user.Username))
                    {
                        datasourceGPList.Add(user.Username, user.FullName);
                    }
                }
                comboBoxGPList.DataSource = new BindingSource(datasourceGPList, null);
                comboBoxGPList.DisplayMember = "Value";
                comboBoxGPList.ValueMember = "Key";
                try
                {
                    var oldSettings = Settings.Current.ClinicalGet();
                    // A saved settings set without tbUsername throws KeyNotFoundException, handled
                    // by the fallback below.
                    comboBoxGPList.SelectedValue = oldSettings["tbUsername"];
                }
                catch
                {
                    comboBoxGPList.SelectedValue = "*** None Selected ***";
                }
            }
        }
        catch (Exception ex)
        {
            Log.Write(Microsoft.Extensions.Logging.LogLevel.Information, "Unable to load GP List from File. Error Message:" + ex.Message);
        }
    }

    /// <summary>
    /// Same as PopulateActiveUsers, but keyed by LocationName with LocationRefID as the value, so
    /// two sites with the same name throw and are logged.
    /// </summary>
    public void PopulateSites()
    {
        try
        {
            var loadString = File.ReadAllText(SitesFile);
            if (!string.IsNullOrEmpty(loadString))
            {
                SiteList = JsonConvert.DeserializeObject<List<SiteListClass>>(loadString);
                Dictionary<string, string> datasourceSiteList = new();
                foreach (var site in SiteList)
                {
                    if (!string.IsNullOrEmpty(site.LocationName) && !string.IsNullOrEmpty(site.LocationRefID))
                    {
                        datasourceSiteList.Add(site.LocationName, site.LocationRefID);
                    }
                }
                comboBoxSiteList.DataSource = new BindingSource(datasourceSiteList, null);
                comboBoxSiteList.DisplayMember = "Key";
                comboBoxSiteList.ValueMember = "Value";
                try
                {
                    var oldSettings = Settings.Current.ClinicalGet();
                    comboBoxSiteList.SelectedValue = oldSettings["LocationRefID"];
                }
                catch
                {
                    comboBoxSiteList.SelectedValue = "*** None Selected ***";
                }
            }
        }
        catch (Exception ex)
        {
            Log.Write(Microsoft.Extensions.Logging.LogLevel.Information, "Unable to load Site List from File. Error Message:" + ex.Message);
        }
    }


    /// <summary>
    /// Refetching is refused while restart-requiring changes are unsaved.
    /// </summary>
    private void buttonRefresh_Click(object sender, EventArgs e)
    {
        if (_restartRequiredChanges)
        {
            UiHelpers.ShowForegroundMessage(
                this,
                "Save and restart before refreshing the clinical-system user list.",
                "Unsaved Settings");
            return;
        }

        GetActiveUsersList();
    }

    private void label2_Click(object sender, EventArgs e)
    {
        OpenAppDataFolder();
    }

    private void ButtonOpenAppData_Click(object sender, EventArgs e)
    {
        OpenAppDataFolder();
    }

    /// <summary>
    /// Opens the app's folder under the machine-wide application-data folder in Explorer.
    /// </summary>
    private void ButtonOpenProgramData_Click(object sender, EventArgs e)
    {
        var programData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PelsaRo");
        Process.Start("explorer.exe", programData);
    }

    /// <summary>
    /// Opens the app's folder under the per-user roaming application-data folder; clicking label2
    /// also reaches it.
    /// </summary>
    private static void OpenAppDataFolder()
    {
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PelsaRo");
        Process.Start("explorer.exe", appData);
    }

    /// <summary>
    /// Restores, shows and activates the form before the warning, so the message is not hidden
    /// behind other windows.
    /// </summary>
    private void ShowForegroundWarning(string message, string title)
    {
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }

        if (!Visible)
        {
            Show();
        }

        Activate();
        UiHelpers.ShowForegroundMessage(this, message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    /// <summary>
    /// Disposes the designer components along with the form.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Creates the controls, sets their layout and wires their events. FlowLayoutSettings stacks
    /// its panels top to bottom in the order added, so the Locations given to those panels are
    /// replaced by the flow, and the constructor's panel setup later changes several sizes, texts
    /// and handlers set here.
    /// </summary>
    private void InitializeComponent()
    {
        var resources = new ComponentResourceManager(typeof(SettingsUI));
        ButtonSave = new Button();
        ButtonCancel = new Button();
        LabelUsername = new Label();
        LabelPassword = new Label();
        TextUsername = new TextBox();
        TextPassword = new TextBox();
        CheckBoxLogToFile = new CheckBox();
        CheckBoxKeepAlive = new CheckBox();
        CheckBoxDebug = new CheckBox();
        CheckBoxClinDebug = new CheckBox();
        ButtonUploadSupportLogs = new Button();
        TextServer = new TextBox();
        LabelServer = new Label();
        panelAccount = new Panel();
        PanelAdvanced = new Panel();
        LabelAvailablePracticesValue = new Label();
        LabelAvailablePractices = new Label();
        LabelLoggedInUserValue = new Label();
        LabelLoggedInUser = new Label();
        LabelAdvanced = new Label();
        PanelSettings = new Panel();
        ComboCurrentPractice = new ComboBox();
        LabelCurrentPractice = new Label();
        LabelSettings = new Label();
        labelSiteList = new Label();
        comboBoxSiteList = new ComboBox();
        labelGPList = new Label();
        buttonRefresh = new Button();
        comboBoxGPList = new ComboBox();
        FlowLayoutSettings = new FlowLayoutPanel();
        panelSiteDetails = new Panel();
        panelOrientation = new Panel();
        labelOrientationStatus = new Label();
        toggleFloatingOrientation = new ToggleSwitch();
        labelOrientation = new Label();
        panelOpenPelsaRo = new Panel();
        labelOpenPelsaRoStatus = new Label();
        toggleOpenPelsaRoInViewer = new ToggleSwitch();
        labelOpenPelsaRo = new Label();
        panelAdvancedButton = new Panel();
        panelTargetBP = new Panel();
        textTargetDiastolic = new TextBox();
        textTargetSystolic = new TextBox();
        labelTargetDiastolic = new Label();
        labelTargetSystolic = new Label();
        labelTargetBP = new Label();
        CheckBoxUseLocalTargetBP = new CheckBox();
        PanelClinicalSettings = new Panel();
        LabelClinicalSystem = new Label();
        ComboSystemType = new ComboBox();
        LabelClinicalSettings = new Label();
        PanelButtons = new Panel();
        ButtonOpenProgramData = new Button();
        ButtonOpenAppData = new Button();
        ButtonLogout = new Button();
        label2 = new Label();
        label1 = new Label();
        panelAccount.SuspendLayout();
        PanelAdvanced.SuspendLayout();
        PanelSettings.SuspendLayout();
        FlowLayoutSettings.SuspendLayout();
        panelSiteDetails.SuspendLayout();
        panelOrientation.SuspendLayout();
        panelOpenPelsaRo.SuspendLayout();
        panelAdvancedButton.SuspendLayout();
        panelTargetBP.SuspendLayout();
        PanelClinicalSettings.SuspendLayout();
        PanelButtons.SuspendLayout();
        SuspendLayout();
        // 
        // ButtonSave
        // 
        ButtonSave.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        ButtonSave.Enabled = false;
        ButtonSave.Location = new Point(227, 5);
        ButtonSave.Margin = new Padding(2, 1, 2, 1);
        ButtonSave.Name = "ButtonSave";
        ButtonSave.Size = new Size(67, 29);
        ButtonSave.TabIndex = 0;
        ButtonSave.Text = "Save";
        ButtonSave.UseVisualStyleBackColor = true;
        ButtonSave.Click += ButtonSave_Click;
        // 
        // ButtonCancel
        // 
        ButtonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
        ButtonCancel.Location = new Point(307, 5);
        ButtonCancel.Margin = new Padding(2, 1, 2, 1);
        ButtonCancel.Name = "ButtonCancel";
        ButtonCancel.Size = new Size(67, 29);
        ButtonCancel.TabIndex = 1;
        ButtonCancel.Text = "Cancel";
        ButtonCancel.UseVisualStyleBackColor = true;
        ButtonCancel.Click += ButtonCancel_Click;
        // 
        // LabelUsername
        // 
        LabelUsername.AutoSize = true;
        LabelUsername.Location = new Point(59, 80);
        LabelUsername.Margin = new Padding(2, 0, 2, 0);
        LabelUsername.Name = "LabelUsername";
        LabelUsername.Size = new Size(56, 20);
        LabelUsername.TabIndex = 2;
        LabelUsername.Text = "Site ID:";
        // 
        // LabelPassword
        // 
        LabelPassword.AutoSize = true;
        LabelPassword.Location = new Point(27, 91);
        LabelPassword.Margin = new Padding(2, 0, 2, 0);
        LabelPassword.Name = "LabelPassword";
        LabelPassword.Size = new Size(84, 20);
        LabelPassword.TabIndex = 3;
        LabelPassword.Text = "LicenseKey:";
        // 
        // TextUsername
        // 
        TextUsername.Location = new Point(119, 69);
        TextUsername.Margin = new Padding(2, 1, 2, 1);
        TextUsername.Name = "TextUsername";
        TextUsername.Size = new Size(175, 27);
        TextUsername.TabIndex = 4;
        TextUsername.TextChanged += EnableSave;
        // 
        // TextPassword
        // 
        TextPassword.Location = new Point(119, 80);
        TextPassword.Margin = new Padding(2, 1, 2, 1);
        TextPassword.Name = "TextPassword";
        TextPassword.Size = new Size(175, 27);
        TextPassword.TabIndex = 5;
        TextPassword.ReadOnly = true;
        TextPassword.Click += TextPassword_Click;
        // 
        // CheckBoxLogToFile
        // 
        CheckBoxLogToFile.AutoSize = true;
        CheckBoxLogToFile.Location = new Point(119, 61);
        CheckBoxLogToFile.Margin = new Padding(2, 1, 2, 1);
        CheckBoxLogToFile.Name = "CheckBoxLogToFile";
        CheckBoxLogToFile.Size = new Size(99, 24);
        CheckBoxLogToFile.TabIndex = 4;
        CheckBoxLogToFile.Text = "Log to file";
        CheckBoxLogToFile.UseVisualStyleBackColor = true;
        CheckBoxLogToFile.CheckedChanged += EnableSave;
        // 
        // CheckBoxKeepAlive
        // 
        CheckBoxKeepAlive.AutoSize = true;
        CheckBoxKeepAlive.Location = new Point(119, 36);
        CheckBoxKeepAlive.Margin = new Padding(2, 1, 2, 1);
        CheckBoxKeepAlive.Name = "CheckBoxKeepAlive";
        CheckBoxKeepAlive.Size = new Size(177, 24);
        CheckBoxKeepAlive.TabIndex = 3;
        CheckBoxKeepAlive.Text = "Keep connection alive";
        CheckBoxKeepAlive.UseVisualStyleBackColor = true;
        CheckBoxKeepAlive.CheckedChanged += EnableSave;
        // 
        // CheckBoxDebug
        // 
        CheckBoxDebug.AutoSize = true;
        CheckBoxDebug.Location = new Point(119, 86);
        CheckBoxDebug.Margin = new Padding(2, 1, 2, 1);
        CheckBoxDebug.Name = "CheckBoxDebug";
        CheckBoxDebug.Size = new Size(76, 24);
        CheckBoxDebug.TabIndex = 5;
        CheckBoxDebug.Text = "Debug";
        CheckBoxDebug.UseVisualStyleBackColor = true;
        CheckBoxDebug.CheckedChanged += CheckBoxDebug_CheckedChanged;
        // 
        // CheckBoxClinDebug
        // 
        CheckBoxClinDebug.AutoSize = true;
        CheckBoxClinDebug.Location = new Point(119, 111);
        CheckBoxClinDebug.Margin = new Padding(2, 1, 2, 1);
        CheckBoxClinDebug.Name = "CheckBoxClinDebug";
        CheckBoxClinDebug.Size = new Size(196, 24);
        CheckBoxClinDebug.TabIndex = 6;
        CheckBoxClinDebug.Text = "Clinical Debug (encrypted)";
        CheckBoxClinDebug.UseVisualStyleBackColor = true;
        CheckBoxClinDebug.CheckedChanged += EnableSave;
        // 
        // TextServer
        // 
        TextServer.Location = new Point(119, 8);
        TextServer.Margin = new Padding(2, 1, 2, 1);
        TextServer.Name = "TextServer";
        TextServer.Size = new Size(175, 27);
        TextServer.TabIndex = 1;
        TextServer.TextChanged += EnableSave;
        // 
        // LabelServer
        // 
        LabelServer.AutoSize = true;
        LabelServer.ForeColor = SystemColors.ControlText;
        LabelServer.Location = new Point(62, 9);
        LabelServer.Margin = new Padding(2, 0, 2, 0);
        LabelServer.Name = "LabelServer";
        LabelServer.Size = new Size(53, 20);
        LabelServer.TabIndex = 0;
        LabelServer.Text = "Server:";
        // 
        // panelAccount
        // 
        panelAccount.Controls.Add(LabelAvailablePracticesValue);
        panelAccount.Controls.Add(LabelAvailablePractices);
        panelAccount.Controls.Add(LabelLoggedInUserValue);
        panelAccount.Controls.Add(LabelLoggedInUser);
        panelAccount.Controls.Add(ButtonLogout);
        panelAccount.Location = new Point(2, 151);
        panelAccount.Margin = new Padding(2, 1, 2, 1);
        panelAccount.Name = "panelAccount";
        panelAccount.Size = new Size(394, 100);
        panelAccount.TabIndex = 20;
        // 
        // PanelAdvanced
        // 
        PanelAdvanced.Controls.Add(ButtonOpenProgramData);
        PanelAdvanced.Controls.Add(ButtonOpenAppData);
        PanelAdvanced.Controls.Add(ButtonUploadSupportLogs);
        PanelAdvanced.Controls.Add(CheckBoxDebug);
        PanelAdvanced.Controls.Add(CheckBoxClinDebug);
        PanelAdvanced.Controls.Add(CheckBoxLogToFile);
        PanelAdvanced.Controls.Add(TextServer);
        PanelAdvanced.Controls.Add(CheckBoxKeepAlive);
        PanelAdvanced.Controls.Add(LabelServer);
        PanelAdvanced.Location = new Point(2, 336);
        PanelAdvanced.Margin = new Padding(2, 1, 2, 1);
        PanelAdvanced.Name = "PanelAdvanced";
        PanelAdvanced.Size = new Size(394, 180);
        PanelAdvanced.TabIndex = 8;
        PanelAdvanced.Visible = false;
        // 
        // LabelAvailablePracticesValue
        // 
        LabelAvailablePracticesValue.AutoSize = false;
        LabelAvailablePracticesValue.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        LabelAvailablePracticesValue.Location = new Point(119, 39);
        LabelAvailablePracticesValue.Margin = new Padding(2, 0, 2, 0);
        LabelAvailablePracticesValue.Name = "LabelAvailablePracticesValue";
        LabelAvailablePracticesValue.Size = new Size(255, 52);
        LabelAvailablePracticesValue.TabIndex = 9;
        LabelAvailablePracticesValue.Text = "No practices loaded";
        // 
        // LabelAvailablePractices
        // 
        LabelAvailablePractices.AutoSize = true;
        LabelAvailablePractices.Location = new Point(2, 39);
        LabelAvailablePractices.Margin = new Padding(2, 0, 2, 0);
        LabelAvailablePractices.Name = "LabelAvailablePractices";
        LabelAvailablePractices.Size = new Size(113, 20);
        LabelAvailablePractices.TabIndex = 12;
        LabelAvailablePractices.Text = "Available Pracs:";
        // 
        // LabelLoggedInUserValue
        // 
        LabelLoggedInUserValue.AutoEllipsis = true;
        LabelLoggedInUserValue.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        LabelLoggedInUserValue.Location = new Point(119, 12);
        LabelLoggedInUserValue.Margin = new Padding(2, 0, 2, 0);
        LabelLoggedInUserValue.Name = "LabelLoggedInUserValue";
        LabelLoggedInUserValue.Size = new Size(175, 20);
        LabelLoggedInUserValue.TabIndex = 11;
        LabelLoggedInUserValue.Text = "Not logged in";
        // 
        // LabelLoggedInUser
        // 
        LabelLoggedInUser.AutoSize = true;
        LabelLoggedInUser.Location = new Point(16, 12);
        LabelLoggedInUser.Margin = new Padding(2, 0, 2, 0);
        LabelLoggedInUser.Name = "LabelLoggedInUser";
        LabelLoggedInUser.Size = new Size(99, 20);
        LabelLoggedInUser.TabIndex = 10;
        LabelLoggedInUser.Text = "Logged in user:";
        // 
        // ButtonOpenProgramData
        // 
        ButtonOpenProgramData.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        ButtonOpenProgramData.Location = new Point(182, 145);
        ButtonOpenProgramData.Margin = new Padding(2, 1, 2, 1);
        ButtonOpenProgramData.Name = "ButtonOpenProgramData";
        ButtonOpenProgramData.Size = new Size(38, 29);
        ButtonOpenProgramData.TabIndex = 8;
        ButtonOpenProgramData.Text = "F2";
        ButtonOpenProgramData.UseVisualStyleBackColor = true;
        ButtonOpenProgramData.Visible = false;
        ButtonOpenProgramData.Click += ButtonOpenProgramData_Click;
        // 
        // ButtonUploadSupportLogs
        // 
        ButtonUploadSupportLogs.Location = new Point(220, 145);
        ButtonUploadSupportLogs.Margin = new Padding(2, 1, 2, 1);
        ButtonUploadSupportLogs.Name = "ButtonUploadSupportLogs";
        ButtonUploadSupportLogs.Size = new Size(166, 29);
        ButtonUploadSupportLogs.TabIndex = 9;
        ButtonUploadSupportLogs.Text = "Upload log file";
        ButtonUploadSupportLogs.UseVisualStyleBackColor = true;
        ButtonUploadSupportLogs.Click += ButtonUploadSupportLogs_Click;
        // 
        // ButtonOpenAppData
        // 
        ButtonOpenAppData.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        ButtonOpenAppData.Location = new Point(140, 145);
        ButtonOpenAppData.Margin = new Padding(2, 1, 2, 1);
        ButtonOpenAppData.Name = "ButtonOpenAppData";
        ButtonOpenAppData.Size = new Size(38, 29);
        ButtonOpenAppData.TabIndex = 7;
        ButtonOpenAppData.Text = "F1";
        ButtonOpenAppData.UseVisualStyleBackColor = true;
        ButtonOpenAppData.Visible = false;
        ButtonOpenAppData.Click += ButtonOpenAppData_Click;
        // 
        // ButtonLogout
        // 
        ButtonLogout.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        ButtonLogout.Location = new Point(304, 7);
        ButtonLogout.Margin = new Padding(2, 1, 2, 1);
        ButtonLogout.Name = "ButtonLogout";
        ButtonLogout.Size = new Size(70, 29);
        ButtonLogout.TabIndex = 6;
        ButtonLogout.Text = "Logout";
        ButtonLogout.UseVisualStyleBackColor = true;
        ButtonLogout.Click += ButtonLogout_Click;
        // 
        // LabelAdvanced
        // 
        LabelAdvanced.AutoSize = true;
        LabelAdvanced.Cursor = Cursors.Hand;
        LabelAdvanced.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
        LabelAdvanced.ForeColor = SystemColors.HotTrack;
        LabelAdvanced.Location = new Point(8, 4);
        LabelAdvanced.Margin = new Padding(2, 0, 2, 0);
        LabelAdvanced.Name = "LabelAdvanced";
        LabelAdvanced.Size = new Size(182, 20);
        LabelAdvanced.TabIndex = 9;
        LabelAdvanced.Text = "+ Show Advanced Settings";
        LabelAdvanced.Click += LabelAdvanced_Click;
        // 
        // PanelSettings
        // 
        PanelSettings.Controls.Add(ComboCurrentPractice);
        PanelSettings.Controls.Add(LabelCurrentPractice);
        PanelSettings.Controls.Add(LabelSettings);
        PanelSettings.Controls.Add(TextUsername);
        PanelSettings.Controls.Add(LabelPassword);
        PanelSettings.Controls.Add(LabelUsername);
        PanelSettings.Controls.Add(TextPassword);
        PanelSettings.Location = new Point(2, 1);
        PanelSettings.Margin = new Padding(2, 1, 2, 1);
        PanelSettings.Name = "PanelSettings";
        PanelSettings.Size = new Size(394, 148);
        PanelSettings.TabIndex = 11;
        // 
        // ComboCurrentPractice
        // 
        ComboCurrentPractice.DropDownStyle = ComboBoxStyle.DropDownList;
        ComboCurrentPractice.FormattingEnabled = true;
        ComboCurrentPractice.Location = new Point(119, 30);
        ComboCurrentPractice.Margin = new Padding(2, 1, 2, 1);
        ComboCurrentPractice.Name = "ComboCurrentPractice";
        ComboCurrentPractice.Size = new Size(255, 28);
        ComboCurrentPractice.TabIndex = 13;
        // 
        // LabelCurrentPractice
        // 
        LabelCurrentPractice.AutoSize = true;
        LabelCurrentPractice.Location = new Point(4, 33);
        LabelCurrentPractice.Margin = new Padding(2, 0, 2, 0);
        LabelCurrentPractice.Name = "LabelCurrentPractice";
        LabelCurrentPractice.Size = new Size(111, 20);
        LabelCurrentPractice.TabIndex = 12;
        LabelCurrentPractice.Text = "Current Practice:";
        // 
        // LabelSettings
        // 
        LabelSettings.AutoSize = true;
        LabelSettings.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
        LabelSettings.Location = new Point(5, 7);
        LabelSettings.Margin = new Padding(2, 0, 2, 0);
        LabelSettings.Name = "LabelSettings";
        LabelSettings.Size = new Size(146, 25);
        LabelSettings.TabIndex = 11;
        LabelSettings.Text = "PelsaRo Settings";
        // 
        // labelSiteList
        // 
        labelSiteList.AutoSize = true;
        labelSiteList.Location = new Point(26, 65);
        labelSiteList.Name = "labelSiteList";
        labelSiteList.Size = new Size(81, 20);
        labelSiteList.TabIndex = 16;
        labelSiteList.Text = "Site Name:";
        // 
        // comboBoxSiteList
        // 
        comboBoxSiteList.FormattingEnabled = true;
        comboBoxSiteList.Location = new Point(118, 62);
        comboBoxSiteList.Margin = new Padding(3, 4, 3, 4);
        comboBoxSiteList.Name = "comboBoxSiteList";
        comboBoxSiteList.Size = new Size(175, 28);
        comboBoxSiteList.TabIndex = 15;
        // 
        // labelGPList
        // 
        labelGPList.AutoSize = true;
        labelGPList.Location = new Point(2, 18);
        labelGPList.Name = "labelGPList";
        labelGPList.Size = new Size(112, 20);
        labelGPList.TabIndex = 14;
        labelGPList.Text = "Clinician Name:";
        // 
        // buttonRefresh
        // 
        buttonRefresh.Location = new Point(306, 14);
        buttonRefresh.Margin = new Padding(3, 4, 3, 4);
        buttonRefresh.Name = "buttonRefresh";
        buttonRefresh.Size = new Size(67, 29);
        buttonRefresh.TabIndex = 13;
        buttonRefresh.Text = "Refresh";
        buttonRefresh.UseVisualStyleBackColor = true;
        buttonRefresh.Click += buttonRefresh_Click;
        // 
        // comboBoxGPList
        // 
        comboBoxGPList.FormattingEnabled = true;
        comboBoxGPList.Location = new Point(120, 15);
        comboBoxGPList.Margin = new Padding(3, 4, 3, 4);
        comboBoxGPList.Name = "comboBoxGPList";
        comboBoxGPList.Size = new Size(175, 28);
        comboBoxGPList.TabIndex = 12;
        comboBoxGPList.SelectedIndexChanged += EnableSave;
        // 
        // FlowLayoutSettings
        // 
        FlowLayoutSettings.AutoSize = true;
        FlowLayoutSettings.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        FlowLayoutSettings.Controls.Add(PanelSettings);
        FlowLayoutSettings.Controls.Add(panelAccount);
        FlowLayoutSettings.Controls.Add(panelSiteDetails);
        FlowLayoutSettings.Controls.Add(panelOrientation);
        FlowLayoutSettings.Controls.Add(panelOpenPelsaRo);
        FlowLayoutSettings.Controls.Add(panelTargetBP);
        FlowLayoutSettings.Controls.Add(panelAdvancedButton);
        FlowLayoutSettings.Controls.Add(PanelAdvanced);
        FlowLayoutSettings.Controls.Add(PanelClinicalSettings);
        FlowLayoutSettings.Controls.Add(PanelButtons);
        FlowLayoutSettings.Dock = DockStyle.Fill;
        FlowLayoutSettings.FlowDirection = FlowDirection.TopDown;
        FlowLayoutSettings.Location = new Point(0, 0);
        FlowLayoutSettings.Margin = new Padding(2, 1, 2, 1);
        FlowLayoutSettings.Name = "FlowLayoutSettings";
        FlowLayoutSettings.Size = new Size(401, 656);
        FlowLayoutSettings.TabIndex = 12;
        // 
        // panelSiteDetails
        // 
        panelSiteDetails.Controls.Add(labelGPList);
        panelSiteDetails.Controls.Add(labelSiteList);
        panelSiteDetails.Controls.Add(comboBoxSiteList);
        panelSiteDetails.Controls.Add(buttonRefresh);
        panelSiteDetails.Controls.Add(comboBoxGPList);
        panelSiteDetails.Location = new Point(3, 125);
        panelSiteDetails.Name = "panelSiteDetails";
        panelSiteDetails.Size = new Size(393, 106);
        panelSiteDetails.TabIndex = 15;
        // 
        // panelOrientation
        // 
        panelOrientation.Controls.Add(labelOrientationStatus);
        panelOrientation.Controls.Add(toggleFloatingOrientation);
        panelOrientation.Controls.Add(labelOrientation);
        panelOrientation.Location = new Point(3, 237);
        panelOrientation.Margin = new Padding(3, 0, 3, 0);
        panelOrientation.Name = "panelOrientation";
        panelOrientation.Size = new Size(393, 42);
        panelOrientation.TabIndex = 17;
        // 
        // labelOrientationStatus
        // 
        labelOrientationStatus.AutoSize = true;
        labelOrientationStatus.Location = new Point(309, 11);
        labelOrientationStatus.Margin = new Padding(2, 0, 2, 0);
        labelOrientationStatus.Name = "labelOrientationStatus";
        labelOrientationStatus.Size = new Size(79, 20);
        labelOrientationStatus.TabIndex = 2;
        labelOrientationStatus.Text = "Horizontal";
        // 
        // toggleFloatingOrientation
        // 
        toggleFloatingOrientation.Location = new Point(241, 8);
        toggleFloatingOrientation.Margin = new Padding(2, 1, 2, 1);
        toggleFloatingOrientation.MinimumSize = new Size(52, 26);
        toggleFloatingOrientation.Name = "toggleFloatingOrientation";
        toggleFloatingOrientation.OnBackColor = Color.FromArgb(0, 120, 215);
        toggleFloatingOrientation.Size = new Size(60, 26);
        toggleFloatingOrientation.TabIndex = 1;
        toggleFloatingOrientation.CheckedChanged += ToggleFloatingOrientation_CheckedChanged;
        // 
        // labelOrientation
        // 
        labelOrientation.AutoSize = true;
        labelOrientation.Location = new Point(5, 11);
        labelOrientation.Margin = new Padding(2, 0, 2, 0);
        labelOrientation.Name = "labelOrientation";
        labelOrientation.Size = new Size(196, 20);
        labelOrientation.TabIndex = 0;
        labelOrientation.Text = "Floating window orientation";
        // 
        // panelOpenPelsaRo
        // 
        panelOpenPelsaRo.Controls.Add(labelOpenPelsaRoStatus);
        panelOpenPelsaRo.Controls.Add(toggleOpenPelsaRoInViewer);
        panelOpenPelsaRo.Controls.Add(labelOpenPelsaRo);
        panelOpenPelsaRo.Location = new Point(3, 311);
        panelOpenPelsaRo.Margin = new Padding(3, 0, 3, 0);
        panelOpenPelsaRo.Name = "panelOpenPelsaRo";
        panelOpenPelsaRo.Size = new Size(393, 42);
        panelOpenPelsaRo.TabIndex = 19;
        // 
        // labelOpenPelsaRoStatus
        // 
        labelOpenPelsaRoStatus.AutoSize = true;
        labelOpenPelsaRoStatus.Location = new Point(309, 11);
        labelOpenPelsaRoStatus.Margin = new Padding(2, 0, 2, 0);
        labelOpenPelsaRoStatus.Name = "labelOpenPelsaRoStatus";
        labelOpenPelsaRoStatus.Size = new Size(51, 20);
        labelOpenPelsaRoStatus.TabIndex = 2;
        labelOpenPelsaRoStatus.Text = "Viewer";
        // 
        // toggleOpenPelsaRoInViewer
        // 
        toggleOpenPelsaRoInViewer.Location = new Point(241, 8);
        toggleOpenPelsaRoInViewer.Margin = new Padding(2, 1, 2, 1);
        toggleOpenPelsaRoInViewer.MinimumSize = new Size(52, 26);
        toggleOpenPelsaRoInViewer.Name = "toggleOpenPelsaRoInViewer";
        toggleOpenPelsaRoInViewer.OnBackColor = Color.FromArgb(0, 120, 215);
        toggleOpenPelsaRoInViewer.Size = new Size(60, 26);
        toggleOpenPelsaRoInViewer.TabIndex = 1;
        toggleOpenPelsaRoInViewer.CheckedChanged += ToggleOpenPelsaRoInViewer_CheckedChanged;
        // 
        // labelOpenPelsaRo
        // 
        labelOpenPelsaRo.AutoSize = true;
        labelOpenPelsaRo.Location = new Point(5, 11);
        labelOpenPelsaRo.Margin = new Padding(2, 0, 2, 0);
        labelOpenPelsaRo.Name = "labelOpenPelsaRo";
        labelOpenPelsaRo.Size = new Size(163, 20);
        labelOpenPelsaRo.TabIndex = 0;
        labelOpenPelsaRo.Text = "Open PelsaRo in Viewer";
        // 
        // panelAdvancedButton
        // 
        panelAdvancedButton.Controls.Add(LabelAdvanced);
        panelAdvancedButton.Cursor = Cursors.Hand;
        panelAdvancedButton.Location = new Point(3, 385);
        panelAdvancedButton.Margin = new Padding(3, 4, 3, 4);
        panelAdvancedButton.Name = "panelAdvancedButton";
        panelAdvancedButton.Size = new Size(393, 30);
        panelAdvancedButton.TabIndex = 16;
        panelAdvancedButton.Click += LabelAdvanced_Click;
        // 
        // panelTargetBP
        // 
        panelTargetBP.Controls.Add(textTargetDiastolic);
        panelTargetBP.Controls.Add(textTargetSystolic);
        panelTargetBP.Controls.Add(labelTargetDiastolic);
        panelTargetBP.Controls.Add(labelTargetSystolic);
        panelTargetBP.Controls.Add(labelTargetBP);
        panelTargetBP.Controls.Add(CheckBoxUseLocalTargetBP);
        panelTargetBP.Location = new Point(3, 459);
        panelTargetBP.Margin = new Padding(3, 0, 3, 0);
        panelTargetBP.Name = "panelTargetBP";
        panelTargetBP.Size = new Size(393, 45);
        panelTargetBP.TabIndex = 18;
        // 
        // textTargetDiastolic
        // 
        textTargetDiastolic.Location = new Point(263, 8);
        textTargetDiastolic.MaxLength = 3;
        textTargetDiastolic.Name = "textTargetDiastolic";
        textTargetDiastolic.Size = new Size(47, 27);
        textTargetDiastolic.TabIndex = 4;
        textTargetDiastolic.TextChanged += EnableSave;
        textTargetDiastolic.KeyPress += TargetBPTextBox_KeyPress;
        // 
        // textTargetSystolic
        // 
        textTargetSystolic.Location = new Point(157, 8);
        textTargetSystolic.MaxLength = 3;
        textTargetSystolic.Name = "textTargetSystolic";
        textTargetSystolic.Size = new Size(47, 27);
        textTargetSystolic.TabIndex = 3;
        textTargetSystolic.TextChanged += EnableSave;
        textTargetSystolic.KeyPress += TargetBPTextBox_KeyPress;
        // 
        // labelTargetDiastolic
        // 
        labelTargetDiastolic.AutoSize = true;
        labelTargetDiastolic.Location = new Point(225, 11);
        labelTargetDiastolic.Name = "labelTargetDiastolic";
        labelTargetDiastolic.Size = new Size(32, 20);
        labelTargetDiastolic.TabIndex = 2;
        labelTargetDiastolic.Text = "Dia";
        // 
        // labelTargetSystolic
        // 
        labelTargetSystolic.AutoSize = true;
        labelTargetSystolic.Location = new Point(121, 11);
        labelTargetSystolic.Name = "labelTargetSystolic";
        labelTargetSystolic.Size = new Size(30, 20);
        labelTargetSystolic.TabIndex = 1;
        labelTargetSystolic.Text = "Sys";
        // 
        // labelTargetBP
        // 
        labelTargetBP.AutoSize = true;
        labelTargetBP.Location = new Point(5, 11);
        labelTargetBP.Name = "labelTargetBP";
        labelTargetBP.Size = new Size(71, 20);
        labelTargetBP.TabIndex = 0;
        labelTargetBP.Text = "Target BP";
        // 
        // CheckBoxUseLocalTargetBP
        // 
        CheckBoxUseLocalTargetBP.AutoSize = true;
        CheckBoxUseLocalTargetBP.Checked = true;
        CheckBoxUseLocalTargetBP.CheckState = CheckState.Checked;
        CheckBoxUseLocalTargetBP.Location = new Point(315, 10);
        CheckBoxUseLocalTargetBP.Margin = new Padding(2, 1, 2, 1);
        CheckBoxUseLocalTargetBP.Name = "CheckBoxUseLocalTargetBP";
        CheckBoxUseLocalTargetBP.Size = new Size(70, 24);
        CheckBoxUseLocalTargetBP.TabIndex = 5;
        CheckBoxUseLocalTargetBP.Text = "Local";
        CheckBoxUseLocalTargetBP.UseVisualStyleBackColor = true;
        CheckBoxUseLocalTargetBP.CheckedChanged += CheckBoxUseLocalTargetBP_CheckedChanged;
        // 
        // PanelClinicalSettings
        // 
        PanelClinicalSettings.Controls.Add(LabelClinicalSystem);
        PanelClinicalSettings.Controls.Add(ComboSystemType);
        PanelClinicalSettings.Controls.Add(LabelClinicalSettings);
        PanelClinicalSettings.Location = new Point(2, 545);
        PanelClinicalSettings.Margin = new Padding(2, 1, 2, 1);
        PanelClinicalSettings.Name = "PanelClinicalSettings";
        PanelClinicalSettings.Size = new Size(394, 68);
        PanelClinicalSettings.TabIndex = 13;
        // 
        // LabelClinicalSystem
        // 
        LabelClinicalSystem.AutoSize = true;
        LabelClinicalSystem.Location = new Point(6, 44);
        LabelClinicalSystem.Margin = new Padding(2, 0, 2, 0);
        LabelClinicalSystem.Name = "LabelClinicalSystem";
        LabelClinicalSystem.Size = new Size(111, 20);
        LabelClinicalSystem.TabIndex = 13;
        LabelClinicalSystem.Text = "Clinical System:";
        // 
        // ComboSystemType
        // 
        ComboSystemType.FormattingEnabled = true;
        ComboSystemType.Location = new Point(119, 40);
        ComboSystemType.Margin = new Padding(2, 1, 2, 1);
        ComboSystemType.Name = "ComboSystemType";
        ComboSystemType.Size = new Size(175, 28);
        ComboSystemType.TabIndex = 12;
        ComboSystemType.Text = "Select Clinical System";
        // 
        // LabelClinicalSettings
        // 
        LabelClinicalSettings.AutoSize = true;
        LabelClinicalSettings.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
        LabelClinicalSettings.Location = new Point(5, 7);
        LabelClinicalSettings.Margin = new Padding(2, 0, 2, 0);
        LabelClinicalSettings.Name = "LabelClinicalSettings";
        LabelClinicalSettings.Size = new Size(152, 25);
        LabelClinicalSettings.TabIndex = 11;
        LabelClinicalSettings.Text = "Clinical Settings";
        // 
        // PanelButtons
        // 
        PanelButtons.Controls.Add(label2);
        PanelButtons.Controls.Add(label1);
        PanelButtons.Controls.Add(ButtonSave);
        PanelButtons.Controls.Add(ButtonCancel);
        PanelButtons.Location = new Point(401, 1);
        PanelButtons.Margin = new Padding(2, 1, 2, 1);
        PanelButtons.Name = "PanelButtons";
        PanelButtons.Size = new Size(394, 43);
        PanelButtons.TabIndex = 14;
        // 
        // label2
        // 
        label2.AutoSize = true;
        label2.Location = new Point(0, 14);
        label2.Name = "label2";
        label2.Size = new Size(13, 20);
        label2.TabIndex = 3;
        label2.Text = " ";
        label2.Click += label2_Click;
        // 
        // label1
        // 
        label1.AutoSize = true;
        label1.Location = new Point(15, 14);
        label1.Name = "label1";
        label1.Size = new Size(13, 20);
        label1.TabIndex = 2;
        label1.Text = " ";
        // 
        // SettingsUI
        // 
        AutoScaleDimensions = new SizeF(8F, 20F);
        // Mono draws no text in a control scaled below its text's height and padding, so it keeps the
        // designed size there.
        AutoScaleMode = OperatingSystem.IsWindows() ? AutoScaleMode.Font : AutoScaleMode.None;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        ClientSize = new Size(401, 656);
        Controls.Add(FlowLayoutSettings);
        Icon = (Icon)resources.GetObject("$this.Icon");
        Margin = new Padding(2, 1, 2, 1);
        MaximizeBox = false;
        Name = "SettingsUI";
        SizeGripStyle = SizeGripStyle.Hide;
        Text = "PelsaRo Settings";
        FormClosing += SettingsUI_FormClosing;
        Load += SettingsUI_Load;
        PanelAdvanced.ResumeLayout(false);
        PanelAdvanced.PerformLayout();
        PanelSettings.ResumeLayout(false);
        PanelSettings.PerformLayout();
        FlowLayoutSettings.ResumeLayout(false);
        panelSiteDetails.ResumeLayout(false);
        panelSiteDetails.PerformLayout();
        panelOrientation.ResumeLayout(false);
        panelOrientation.PerformLayout();
        panelOpenPelsaRo.ResumeLayout(false);
        panelOpenPelsaRo.PerformLayout();
        panelAdvancedButton.ResumeLayout(false);
        panelAdvancedButton.PerformLayout();
        panelTargetBP.ResumeLayout(false);
        panelTargetBP.PerformLayout();
        PanelClinicalSettings.ResumeLayout(false);
        PanelClinicalSettings.PerformLayout();
        PanelButtons.ResumeLayout(false);
        PanelButtons.PerformLayout();
        panelAccount.ResumeLayout(false);
        panelAccount.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }
}
