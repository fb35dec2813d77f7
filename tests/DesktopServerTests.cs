/*
 * Exercises the desktop client's sign-in, token renewal, practice switching, preference sync,
 * filing queue, patient registration, log upload, update checks and browser-extension hand-off,
 * all run with the shared PelsaRoServerStandIn fixture. The fixture signs in once when it is
 * built, and every URL the client opens is appended to opened-urls.txt. Tests take the line count
 * before an action, then poll for the first matching URL after that count, so older entries are
 * never matched. Settings.Current and the NotificationIcon tokens are process-wide, so several
 * tests put the first practice and the TEST-SITE username back in finally blocks, leaving the
 * starting state for later tests.
 */
using System.Text;
using Newtonsoft.Json.Linq;
using PelsaRo.Desktop;
using PelsaRo.Utilities;
using PelsaRo.Utilities.Classes;
using Xunit;

namespace PelsaRo.Tests;

/// <summary>
/// Class fixture shared by each test class that asks for it: built once before that class's tests
/// and disposed after them, so the sign-in below happens once per class.
/// </summary>
public sealed class PelsaRoServerStandIn : IDisposable
{
    /// <summary>
    /// Created with the fixture and disposed only in Dispose, so it lives as long as the test class
    /// using the fixture.
    /// </summary>
    readonly StandIn standIn = new("PelsaRoServer", "7470");

    public PelsaRoServerStandIn()
    {
        // The ??= keeps any logger already installed; NullLogger is only the fallback and discards
        // what it is given.
        AuditDesktop.Logger ??= Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        // Likewise sets a Manager only when none exists, giving it fresh Settings and an
        // AuditDesktop audit.
        NotificationIcon.Manager ??= new PelsaRo.Test.Manager { Settings = new Interface.Settings(), Audit = new AuditDesktop() };
        // Signed in once for the class, through the sign-in service and the browser stand-in.
        var login = WebAPI.Login().GetAwaiter().GetResult();
        // A failed sign-in throws here, so fixture construction fails and every test in the class
        // fails with the server's error message.
        if (!login.Success) throw new InvalidOperationException(login.ErrorMessage);
    }

    /// <summary>
    /// Each opened URL is one line of this file; tests use line counts as positions in it.
    /// </summary>
    public static string OpenedUrls => Path.Combine(TestEnvironment.AppData, "PelsaRo", "opened-urls.txt");

    /// <summary>The next URL handed to the browser stand-in that contains the text.</summary>
    public static string WaitForOpenedUrl(string contains, int after)
    {
        // 300 passes with a 100 ms sleep each gives roughly 30 seconds before the
        // TimeoutException.
        for (var i = 0; i < 300; i++)
        {
            var opened = File.Exists(OpenedUrls) ? File.ReadAllLines(OpenedUrls).Skip(after).FirstOrDefault(u => u.Contains(contains)) : null;
            if (opened != null) return opened;
            Thread.Sleep(100);
        }
        throw new TimeoutException("No URL containing " + contains + " was opened.");
    }

    /// <summary>
    /// Read just before an action and passed as the after argument of WaitForOpenedUrl.
    /// </summary>
    public static int OpenedCount => File.Exists(OpenedUrls) ? File.ReadAllLines(OpenedUrls).Length : 0;

    public void Dispose() => standIn.Dispose();
}

[Collection("Desktop")]
public class DesktopFileSummaryTests(PelsaRoServerStandIn server) : IClassFixture<PelsaRoServerStandIn>
{
    [Fact]
    public void FileRecordSummary_FilesTheCorePatientsSummary()
    {
        var filed = DesktopClinicalTests.FileSummary();
        Assert.True(filed.Success, filed.ErrorMessage);
        // The filed summary text must begin with the average, latest and target readings in this
        // exact format.
        Assert.StartsWith("average 152/94, latest 149/93, target 135/85", filed.Data);
    }
}

[Collection("Desktop")]
public class DesktopServerTests(PelsaRoServerStandIn server) : IClassFixture<PelsaRoServerStandIn>
{
    /// <summary>
    /// Shorthand for TryAPI with a Progress that nothing observes.
    /// </summary>
    static Task<PelsaRo.Utilities.Classes.Result<string>> Api(string path, APIType type, object data) => WebAPI.TryAPI(path, type, data, new Progress<int>());

    [Fact]
    public void SignIn_SavesTokensThatTheNextStartReadsBack()
    {
        // Relies on the fixture's constructor having signed in: that sign-in opened an authorize
        // URL for desktopClient.
        Assert.Contains(File.ReadAllLines(PelsaRoServerStandIn.OpenedUrls), u => u.Contains("/connect/authorize?") && u.Contains("client_id=desktopClient"));
        var saved = Settings.Load();
        // The saved copy is encrypted; decrypting it must give the value held in memory.
        Assert.Equal(NotificationIcon.OptBPT, Utilities.Security.Crypto.Decrypt(saved.OptBPT));
        Assert.Equal(NotificationIcon.OptBPR, Utilities.Security.Crypto.Decrypt(saved.OptBPR));
        // Checks the stored form is not the plain value.
        Assert.NotEqual(NotificationIcon.OptBPT, saved.OptBPT);
        Assert.True(WebAPI.GetOIDCUserInfoAsync().Result.Success);
    }

    [Fact]
    public async Task Unauthorised_RefreshesFirst_ThenSignsInWhenTheRefreshFails()
    {
        NotificationIcon.OptBPT = "expired";
        Assert.True((await Api("api/clinician/getdetails", APIType.GetData, "{}")).Success);
        // The call succeeding and OptBPT changing shows the client replaced the rejected value
        // before retrying.
        Assert.NotEqual("expired", NotificationIcon.OptBPT);

        // Counted before the call so only an authorize URL opened by this recovery matches below.
        var opened = PelsaRoServerStandIn.OpenedCount;
        NotificationIcon.OptBPT = "expired";
        NotificationIcon.OptBPR = "revoked";
        // With OptBPR made invalid, Refresh must report failure, which leaves sign-in as the only
        // way the next call can succeed.
        Assert.False((await WebAPI.Refresh()).Success);
        Assert.True((await Api("api/clinician/getdetails", APIType.GetData, "{}")).Success);
        Assert.Contains("/connect/authorize", PelsaRoServerStandIn.WaitForOpenedUrl("/connect/authorize", opened));
    }

    [Fact]
    public async Task PracticeRefresh_AndSwitchingPracticeChangesTheSelectedPracticeHeader()
    {
        var demographics = await WebAPI.SyncClinicianDemographics();
        Assert.True(demographics.Success);
        Assert.True(Settings.Current.HasMultiplePractices);
        Assert.Equal(("prac-1", "Y01234", "Moss"), (Settings.Current.CurrentPractice.Id, Settings.Current.CurrentPractice.OdsCode, Settings.Current.CurrentClinicianSurname));
        // The server answers with the odsCode of the practice the client sends as selected, so
        // this shows which practice the request carried.
        Assert.Equal("Y01234", JObject.Parse((await Api("api/clinician/getdetails", APIType.GetData, "{}")).Data)["odsCode"]);
        Assert.Equal(2, (int)JObject.Parse((await Api("api/clinician/notifications/count", APIType.NotifyCount, "")).Data)["unreadCount"]!);

        var other = demographics.Data.FindPractice("prac-2")!;
        // Switches locally to the second practice using the targets the server supplied for it.
        Settings.Current.SetCurrentPractice(other.Id, other.Name, other.OdsCode, other.DefaultTargetSystolic, other.DefaultTargetDiastolic, other.TargetBpOverAge, other.OverAgeTargetSystolic, other.OverAgeTargetDiastolic);
        // Recomputes the encrypted practice code for the new practice before its length is
        // checked.
        await Settings.Current.GetCurrentPracticeOdsCodeEncAsync();
        Assert.Equal("B86001", JObject.Parse((await Api("api/clinician/getdetails", APIType.GetData, "{}")).Data)["odsCode"]);
        Assert.Equal(12, Settings.Current.ODSCodeEnc.Length);
        // 140 comes from the second practice's default systolic target, not the first practice's.
        Assert.Equal(140, Settings.Current.GetPracticeTargetBP().Systolic);

        // A later sync must keep the chosen practice rather than fall back to the first one.
        await WebAPI.SyncClinicianDemographics();
        Assert.Equal("prac-2", Settings.Current.CurrentPractice.Id);
        // Restores the first practice so tests after this one start from it.
        Settings.Current.SetCurrentPractice("prac-1", "Riverside Medical Practice", "Y01234", 135, 85, 80, 145, 85);
    }

    /// <summary>Settings' Logout button signs out (tokens cleared, the web app's logout opened); pressed again, it signs in.</summary>
    [Fact]
    public void SettingsLogoutButton_SignsOut_ThenSignsInAgain()
    {
        var opened = PelsaRoServerStandIn.OpenedCount;
        // Opens Settings on its own UI thread; ui is that thread, joined at the end.
        var (form, ui) = DesktopClinicalTests.OpenWindow<SettingsUI>(() => new SettingsUI().Show(), _ => { });
        var button = DesktopClinicalTests.Field<System.Windows.Forms.Button>(form, "ButtonLogout");
        // Clicks through BeginInvoke so the handler runs on the form's thread, then polls up to
        // 200 × 50 ms (10 s) until the button shows the expected caption and is enabled again,
        // meaning the action has finished.
        void Press(string then) { form.BeginInvoke(new Action(button.PerformClick)); for (int i = 0; i < 200 && !(button.Text == then && button.Enabled); i++) Thread.Sleep(50); }

        Press("Login");
        Assert.Equal("Login", button.Text);
        Assert.StartsWith(TestEnvironment.ServerApi + "logoutapp", PelsaRoServerStandIn.WaitForOpenedUrl("logoutapp", opened));
        // Signing out must empty both the in-memory OptBPT and the saved one.
        Assert.Equal(("", ""), (NotificationIcon.OptBPT, Settings.Load().OptBPT));

        Press("Logout");
        Assert.Equal("Logout", button.Text);
        // Signing back in saves the new OptBPT encrypted again.
        Assert.Equal(NotificationIcon.OptBPT, Utilities.Security.Crypto.Decrypt(Settings.Load().OptBPT));
        // The form is disposed on its own thread; joining then confirms its UI thread ended within
        // 10 s.
        form.BeginInvoke(new Action(form.Dispose));
        Assert.True(ui.Join(10000));
    }

    /// <summary>The tray's menu, opened signed in, and again once its practice list is laid out: Switch Practice lists both practices and a click selects one.</summary>
    [Fact]
    public void SwitchPractice_FromTheTrayMenu_SelectsThatPractice()
    {
        // Replaces the extension hand-off with a no-op for the tray created below.
        NativeMessagingService.OpenPatient = (_, _) => { };
        var practices = new List<string>();
        var label = "";
        // Tray and menu are built and driven on one STA background thread; results come back
        // through the captured list and string.
        var ui = new Thread(() =>
        {
            // Turns off automatic installation of a WindowsFormsSynchronizationContext when
            // controls are created on this thread.
            System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
            new NotificationIcon();
            var menu = NotificationIcon.TrayIcon.ContextMenuStrip;
            // Calls the protected OnOpening through reflection to raise the menu's Opening
            // handling without showing the menu on screen.
            void Open() => typeof(System.Windows.Forms.ToolStripDropDown).GetMethod("OnOpening", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(menu, [new System.ComponentModel.CancelEventArgs()]);
            // Single throws unless exactly one top-level item has this text.
            var switchPractice = (System.Windows.Forms.ToolStripMenuItem)menu.Items.Cast<System.Windows.Forms.ToolStripItem>().Single(i => i.Text == "Switch Practice");
            Open();
            switchPractice.DropDown.PerformLayout();
            // Opened again after its practice list has been laid out, the menu rebuilds that list.
            Open();
            var items = switchPractice.DropDownItems.Cast<System.Windows.Forms.ToolStripItem>().ToList();
            practices.AddRange(items.Select(p => p.Text));
            // The last entry is the second practice; clicking it starts the switch.
            items.Last().PerformClick();
            // Pumps messages for up to 200 × 20 ms until the menu's second item shows the new
            // practice name, since the switch completes through the message queue.
            for (int i = 0; i < 200 && menu.Items[1].Text != "Hillside Surgery"; i++) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(20); }
            label = menu.Items[1].Text;
            // Hides the tray icon so it does not linger after the thread ends.
            NotificationIcon.TrayIcon.Visible = false;
        }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        try
        {
            // 30 seconds for the whole tray sequence; a hang fails here instead of blocking the
            // run.
            Assert.True(ui.Join(30000));
            Assert.Equal(["Riverside Medical Practice (Y01234)", "Hillside Surgery (B86001)"], practices);
            Assert.Equal("Hillside Surgery", label);
            // Reads saved settings, so the switch must have been written to disk, not just changed
            // in memory.
            Assert.Equal("prac-2", Settings.Load().CurrentPractice.Id);
            Assert.Equal("B86001", JObject.Parse(Api("api/clinician/getdetails", APIType.GetData, "{}").Result.Data)["odsCode"]);

            // Back to the first practice from Settings' practice list; the site ID follows it.
            var (form, settingsUi) = DesktopClinicalTests.OpenWindow<SettingsUI>(() => new SettingsUI().Show(), _ => { });
            // Selecting index 0 on the form's thread picks the first practice in the list.
            form.BeginInvoke(new Action(() => DesktopClinicalTests.Field<System.Windows.Forms.ComboBox>(form, "ComboCurrentPractice").SelectedIndex = 0));
            // Waits up to 10 s for the practice id to change and for the encrypted practice code
            // to be rebuilt.
            for (int i = 0; i < 200 && (Settings.Current.CurrentPractice.Id != "prac-1" || Settings.Current.ODSCodeEnc == ""); i++) Thread.Sleep(50);
            // The saved username becomes the practice code, so it follows the selected practice.
            Assert.Equal(("prac-1", "Y01234"), (Settings.Load().CurrentPractice.Id, Settings.Load().User.Username));
            Assert.Equal("Y01234", JObject.Parse(Api("api/clinician/getdetails", APIType.GetData, "{}").Result.Data)["odsCode"]);
            form.BeginInvoke(new Action(form.Dispose));
            Assert.True(settingsUi.Join(10000));
        }
        finally
        {
            NativeMessagingService.Stop();
            // Restores the first practice and the TEST-SITE username that DesktopSettingsTests
            // expects, whether or not the asserts passed.
            Settings.Current.SetCurrentPractice("prac-1", "Riverside Medical Practice", "Y01234", 135, 85, 80, 145, 85);
            Settings.Current.User.Username = "TEST-SITE";
            Settings.Current.Save(false);
        }
    }

    /// <summary>The floating bar's sign-up button: the practice's encrypted code makes the patients' sign-up URL, copied and shown.</summary>
    [Fact]
    public void SelfSignUpUrl_IsMadeFromTheEncryptedPracticeCode_CopiedAndShown()
    {
        // Emptied so the action must build the encrypted code again before making the URL.
        Settings.Current.ODSCodeEnc = "";
        var shown = "";
        // Run on a pool thread because the action waits on a message box, which is answered below.
        var copying = Task.Run(FloatActions.GetPracShortURL_Wpf);
        // Handles the box with this title: it records the text shown, then closes it so the action
        // can finish.
        DesktopClinicalTests.Answer("Optimise BP Self Sign-up URL", box =>
        {
            shown = DesktopClinicalTests.Field<string>(box, "msgbox_text");
            box.Close();
        });
        Assert.True(copying.Wait(10000));
        Assert.Equal(12, Settings.Current.ODSCodeEnc.Length);
        // The URL is the server's ps path followed by the 12-character encrypted practice code,
        // then the clipboard note.
        Assert.Equal("http://127.0.0.1/ps/" + Settings.Current.ODSCodeEnc + "\n\n (copied to clipboard)", shown);
    }

    [Fact]
    public async Task Preferences_SavedOnTheServer_ComeBackOnTheNextSync()
    {
        // Uploads preferences that include a personal target of 130/80.
        var saved = await WebAPI.UpdateClinicianPreferences(MedicationImportMode.NewPrescription, true, false, true, 130, 80);
        Assert.True(saved.Success);
        Settings.Current.OpenPelsaRoInViewer = false;
        // Local values are cleared so only the sync below can restore them.
        Settings.Current.DefaultPatientTargetBP = null;

        Assert.True((await WebAPI.SyncClinicianPreferences()).Success);
        Assert.True(Settings.Current.OpenPelsaRoInViewer);
        Assert.True(Settings.Current.UsePersonalTargetBPOverride);
        Assert.Equal((130, 80), (Settings.Current.DefaultPatientTargetBP.Systolic, Settings.Current.DefaultPatientTargetBP.Diastolic));

        // This update changes the local setting straight away, without waiting for a sync.
        await WebAPI.UpdateClinicianPreferences(MedicationImportMode.NewPrescription, false, false, false, null, null);
        Assert.False(Settings.Current.OpenPelsaRoInViewer);

        // A personal target typed in Settings and not yet uploaded outlives the window's re-activation.
        var (form, ui) = DesktopClinicalTests.OpenWindow<SettingsUI>(() => new SettingsUI().Show(), _ => { });
        // Waits up to 10 s for the form's flag showing the synced preferences have been loaded
        // into it, so they cannot overwrite the typed value afterwards.
        for (int i = 0; i < 200 && !DesktopClinicalTests.Field<bool>(form, "_syncedPreferencesLoaded"); i++) Thread.Sleep(50);
        // Invoke runs the edits on the form's thread and waits, returning the text as it stands
        // after the refresh.
        var typed = (string)form.Invoke(new Func<string>(() =>
        {
            DesktopClinicalTests.Field<System.Windows.Forms.RadioButton>(form, "_radioUsePersonalTarget").Checked = true;
            DesktopClinicalTests.Field<System.Windows.Forms.TextBox>(form, "textTargetSystolic").Text = "150";
            // Re-applies session state the way re-activating the window does; the typed 150 must
            // survive it.
            form.RefreshSessionState();
            return DesktopClinicalTests.Field<System.Windows.Forms.TextBox>(form, "textTargetSystolic").Text;
        }));
        form.BeginInvoke(new Action(form.Dispose));
        Assert.True(ui.Join(10000));
        Assert.Equal("150", typed);
    }

    [Fact]
    public void Launch_AndCurrentPatientLaunch_HandTheCallbackUrlToTheBrowser()
    {
        var opened = PelsaRoServerStandIn.OpenedCount;
        FloatActions.LaunchBrowser(null, false, null, true);
        var url = PelsaRoServerStandIn.WaitForOpenedUrl("callbackApp", opened);
        Assert.StartsWith(TestEnvironment.ServerApi + "callbackApp?a1=", url);
        // The callback URL carries the current OptBPT as its a2 parameter.
        Assert.Contains("a2=" + NotificationIcon.OptBPT, url);
        Assert.Contains("practiceId=prac-1", url);

        opened = PelsaRoServerStandIn.OpenedCount;
        FloatActions.LaunchCurrentPatientBrowser();
        // The patient route appears URL-encoded, with each slash written as %2F.
        Assert.Contains("a4=patient%2Fp-500%2Fblood-pressure", PelsaRoServerStandIn.WaitForOpenedUrl("callbackApp", opened));
        // The viewer takes https only, so this relative URL against the http server is blocked and logged.
        RestrictedWebViewLauncher.Open("patient/p-500/blood-pressure?a1=x");
    }

    [Fact]
    public async Task FilingQueue_LoadsMapsAndRecordsFilingAttempts()
    {
        // Includes unapproved partial averages and filters to prac-1, and the four rows below come
        // back in this order.
        var page = await WebAPI.CallGetAPI("api/clinician/patient/BPAverageLists?Target=Above&includeUnapprovedPartialAverages=true&pageNumber=1&pageSize=50&practiceId=prac-1");
        // Each Results entry is mapped into a filing candidate for the above-target view.
        var rows = JObject.Parse(page.Data)["Results"]!.Children<JObject>().Select(p => ClinicalFilingCandidateViewModel.FromCorePatient(p, ClinicalFilingViewMode.AboveTarget)).ToList();
        Assert.Equal(["Ann Lee", "Sam Sample", "Grace Ward", "Mark Cole"], rows.Select(r => r.PatientName));
        Assert.Equal("148/92", rows[0].AverageBp);

        var data = await CoreClinicalData.FetchAsync(rows[0].PatientId);
        // Applies the patient's fetched clinical data to the row; the titrating medication text
        // then comes from that data.
        rows[0].ApplyClinicalData(data.Data);
        Assert.StartsWith("Titrating Amlodipine 5mg (Min 5mg : Max 10mg)", rows[0].ToClinicalData().CurrentTitratingMedication);

        // Starting an attempt returns its attemptId, which later calls refer to.
        var started = await ClinicalFilingAttemptClient.SendAsync(new { patientId = rows[0].PatientId, status = "started" });
        Assert.True(started.Success);
        var attemptId = (string)started.Data["attemptId"]!;
        // Queried again without the practice and unapproved filters; the first row now carries the
        // pending attempt's id.
        var pending = JObject.Parse((await WebAPI.CallGetAPI("api/clinician/patient/BPAverageLists?Target=Above&pageNumber=1&pageSize=50")).Data)["Results"]![0]!;
        Assert.Equal(attemptId, (string)pending["pendingClinicalFilingAttemptId"]!);
        // A row shown as awaiting a match is not preselected for filing.
        Assert.False(ClinicalFilingCandidateViewModel.FromCorePatient((JObject)pending, ClinicalFilingViewMode.AwaitingMatch).IsSelected);
        Assert.True((await ClinicalFilingAttemptClient.SendAsync(new { attemptId, patientId = rows[0].PatientId, status = "filed" })).Success);
        // An attempt for an unknown patient must fail.
        Assert.False((await ClinicalFilingAttemptClient.SendAsync(new { patientId = "nobody", status = "started" })).Success);
    }

    [Fact]
    public async Task NewPatient_IsFoundBySearch_AndAddRxDraftIsStored()
    {
        var created = await Api("api/clinician/patient/create", APIType.PostData, new PelsaRo.Utilities.Classes.PelsaRoNewPt
        {
            firstName = "Nia", lastName = "Hart", nhsNumber = "9999999999", clinicalSystemId = "CS-9", practiceId = "prac-1", platform = "Desktop", targetSystolic = 135, targetDiastolic = 85
        });
        var id = (string)JObject.Parse(created.Data)["id"]!;
        // A search by NHS number and surname must return the id that the create call returned.
        var found = await NotificationIcon.GetPelsaRoCorePtID("9999999999", "Hart");
        Assert.Equal(id, found.Data);
        // A second create with the same NHS number is refused, and the refusal text is read from
        // the response body.
        Assert.Equal("A patient with this NHS number is already registered.", (string)JObject.Parse((await Api("api/clinician/patient/create", APIType.PostData, new { nhsNumber = "9999999999" })).Data)["error"]!);

        // Registered before any practice is chosen: a blank practiceId and no practice header. The
        // patient lands in the practice a search falls back to.
        var chosen = Settings.Current.CurrentPractice;
        // An empty selection means the request is made with a blank practice id and no practice
        // header; restored in finally.
        Settings.Current.CurrentPractice = new();
        try
        {
            var unplaced = await Api("api/clinician/patient/create", APIType.PostData, new PelsaRo.Utilities.Classes.PelsaRoNewPt { firstName = "Raj", lastName = "Patel", nhsNumber = "9485762313", practiceId = "" });
            // The search still finds the patient, because it falls back to the same practice the
            // patient was put in.
            Assert.Equal((string)JObject.Parse(unplaced.Data)["id"]!, (await NotificationIcon.GetPelsaRoCorePtID("9485762313", "Patel")).Data);
        }
        finally { Settings.Current.CurrentPractice = chosen; }

        var drafts = await Api("api/clinician/patient/medication/import-drafts", APIType.PostData, new { patientId = id, source = "Desktop Clinical System", medications = Array.Empty<object>() });
        // The stored draft id is read from data.importDraftId and starts with d-.
        Assert.StartsWith("d-", (string)JObject.Parse(drafts.Data).SelectToken("data.importDraftId")!);
        Assert.True((await WebAPI.RefreshMedicationCatalogCache(new Progress<int>())).Success);
        // After the refresh, the cache counts a catalogue of version 2024.05 as current.
        Assert.True(MedicationCatalogCache.IsCatalogCurrent("{\"version\":\"2024.05\"}"));
    }

    [Fact]
    public async Task SupportLogUpload_AndCallHome()
    {
        var logs = Path.Combine(TestEnvironment.AppData, "PelsaRo", "Logs");
        Directory.CreateDirectory(logs);
        // A log file named after this machine gives the upload something to send.
        File.WriteAllText(Path.Combine(logs, $"PelsaRoLogFile_{Environment.MachineName}.txt"), "log line");
        var uploaded = await CallHomeNotifier.UploadSupportLogsAsync();
        Assert.True(uploaded.Success, uploaded.ErrorMessage);
        // The upload result names the log file it sent.
        Assert.Contains("PelsaRoLogFile_", uploaded.Data);

        var info = MachineInfoCollector.Collect();
        Assert.True(Guid.TryParse(info.MachineGuid, out _));
        // Only checked to complete without throwing.
        await CallHomeNotifier.NotifyCallHomeAsync();
    }

    [Fact]
    public async Task UpdateChecks_FindTheNewerAppAndDownloadTheCheckedUpdater()
    {
        // Writes under HKEY_LOCAL_MACHINE, which needs rights to write that hive; points update
        // checks at the test server's update.json.
        using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\PelsaRo"))
            key!.SetValue("UpdateDetailsUrl", TestEnvironment.ServerApi + "dl/update.json");
        Assert.True(await Update.IsUpdateAvailableAsync());
        // An installed version that is no plain dotted number is an error: no update, nothing thrown.
        using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\PelsaRo"))
            key!.SetValue("Version", "4.1 beta");
        // The Version value is deleted afterwards so later checks read the installed version as
        // before.
        try { Assert.False(await Update.IsUpdateAvailableAsync()); }
        finally { using var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\PelsaRo"); key!.DeleteValue("Version"); }

        var config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PelsaRo", "Config", "machine-config.json");
        // The current machine config, if any, is kept so finally can put it back or remove the
        // test file.
        var saved = File.Exists(config) ? File.ReadAllText(config) : null;
        var download = Path.Combine(Path.GetTempPath(), "PelsaRo-Updater-2.0.0.zip");
        // Deleted first, so reading it later proves this run downloaded it.
        File.Delete(download);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(config)!);
            // Points both updater URLs at the test server's dl path.
            File.WriteAllText(config, "{ \"UpdaterUpdateDetailsUrl\": \"" + TestEnvironment.ServerApi + "dl/update-updater.json\", \"UpdaterBaseDownloadUrl\": \"" + TestEnvironment.ServerApi + "dl/\" }");
            var opened = PelsaRoServerStandIn.OpenedCount;
            await Update.CheckAndInstallUpdaterUpdateAsync();
            Assert.StartsWith("placeholder updater package", File.ReadAllText(download));
            // The checked package is handed to the shell, here the opener stand-in.
            Assert.Equal(download, PelsaRoServerStandIn.WaitForOpenedUrl("PelsaRo-Updater-2.0.0", opened));
            // The updater version recorded in machine config is read back after the install step.
            Assert.Equal("1.0.0.0", PelsaRo.Utilities.MachineLocalConfigStore.GetOrCreate().UpdaterVersion);
        }
        finally
        {
            // Restores the earlier config, or deletes the one this test wrote if there was none
            // before.
            if (saved != null) File.WriteAllText(config, saved); else File.Delete(config);
        }
    }

    [Fact]
    public void BrowserExtensionHandOff_OpensPelsaRoAtThePatient()
    {
        var opened = PelsaRoServerStandIn.OpenedCount;
        // Hands patients from the extension straight to LaunchBrowser, so a callback URL should be
        // opened.
        NativeMessagingService.OpenPatient = FloatActions.LaunchBrowser;
        NativeMessagingService.Start();
        try
        {
            // Sends one framed message carrying a URL whose query names patient p-100 and the
            // medication route.
            using var listener = TestEnvironment.StartListener(TestEnvironment.Framed("{\"url\": \"https://ext.example/open?patientId=p-100&route=medication\"}"));
            Assert.Contains("a4=patient%2Fp-100%2Fmedication", PelsaRoServerStandIn.WaitForOpenedUrl("callbackApp", opened));
        }
        finally
        {
            // Stopped in finally so a failed assert does not leave the service running for later
            // tests.
            NativeMessagingService.Stop();
        }
    }
}
