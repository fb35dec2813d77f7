using PelsaRo.Desktop;
using PelsaRo.Utilities;
using Xunit;

namespace PelsaRo.Tests;

/// <summary>The PelsaRo server, TPP, Semble and Cliniko stand-ins for the desktop's clinical jobs (EMIS's is in process).</summary>
public sealed class ClinicalStandIns : IDisposable
{
    readonly PelsaRoServerStandIn server = new();
    readonly StandIn tpp = new("TppIntegration");
    readonly StandIn cliniko = new("ClinikoApi", "7480");
    readonly StandIn semble = new("SembleGraphQL", "7443", "\"" + TestEnvironment.Certificate() + "\"");

    public void Dispose()
    {
        server.Dispose(); tpp.Dispose(); cliniko.Dispose(); semble.Dispose();
        Settings.Current.SystemType = SystemType.Test;
        NotificationIcon.SetManager();
    }
}

[Collection("Desktop")]
public class DesktopClinicalTests(ClinicalStandIns standIns) : IClassFixture<ClinicalStandIns>
{
    static readonly Dictionary<SystemType, Dictionary<string, string>> Keys = new()
    {
        [SystemType.TPP] = new() { ["APIKey"] = "TPP-TEST-KEY" },
        [SystemType.Emis] = new() { ["tbUsername"] = "drgrey", ["SupplierID"] = "PELSARO-SUPPLIER", ["CDB"] = "50001", ["PersonRefID"] = "501", ["LocationRefID"] = "21", ["tbWebServerAddress"] = "127.0.0.1:8093" },
        [SystemType.Semble] = new() { ["APIKey"] = "SEMBLE-TEST-TOKEN", ["tbWebServerAddress"] = SembleStandIn.Address },
        [SystemType.Cliniko] = new() { ["APIKey"] = "CLINIKO-TEST-KEY-uk1", ["tbWebServerAddress"] = "http://127.0.0.1:7480" },
    };

    /// <summary>As Settings' Save and the restart leave it: the system chosen, its keys saved, its manager made.</summary>
    static void Choose(SystemType system)
    {
        Settings.Current.SystemType = system;
        if (Keys.TryGetValue(system, out var keys)) Settings.Current.ClinicalSet(keys);
        Settings.Current.Save(false);
        NotificationIcon.SetManager();
    }

    /// <summary>
    /// File record summary: FormFileSummary's actions on a UI thread of its own. Mono's WinForms
    /// synchronisation context stays tied to the first UI thread of the process (the tray test's),
    /// so this one runs without it and the form's awaits resume on the thread pool, reaching the
    /// form through Invoke.
    /// </summary>
    internal static PelsaRo.Utilities.Classes.Result<string> FileSummary()
    {
        PelsaRo.Utilities.Classes.Result<string> filed = null!;
        var ui = new Thread(() =>
        {
            System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
            var form = new FormFileSummary();
            form.Shown += async (_, _) =>
            {
                try { filed = await form.FormActions(); }
                catch (Exception ex) { filed = new PelsaRo.Utilities.Classes.Result<string> { ErrorMessage = ex.ToString() }; }
                form.BeginInvoke(new Action(form.Close));
            };
            System.Windows.Forms.Application.Run(form);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(ui.Join(60000));
        return filed;
    }

    [Fact]
    public void ChoosingASystem_MakesItsManagerWithItsOwnKeys()
    {
        var expected = new Dictionary<SystemType, Type>
        {
            [SystemType.TPP] = typeof(PelsaRo.TPP.Manager), [SystemType.Emis] = typeof(PelsaRo.Emis.Manager),
            [SystemType.Semble] = typeof(PelsaRo.Semble.Manager), [SystemType.Cliniko] = typeof(PelsaRo.Cliniko.Manager),
            [SystemType.Vision] = typeof(PelsaRo.Vision.Manager), [SystemType.ViewerApp] = typeof(PelsaRo.Test.Manager),
            [SystemType.Test] = typeof(PelsaRo.Test.Manager),
        };
        foreach (var entry in expected)
        {
            var system = entry.Key;
            Choose(system);
            Assert.IsType(entry.Value, NotificationIcon.Manager);
            Assert.False(NotificationIcon.EmisUnavailableOnThisMachine);
            if (Keys.TryGetValue(system, out var keys)) Assert.Equal(keys.First().Value, NotificationIcon.Manager.Settings[keys.First().Key]);
        }

        // A key the manager writes (TPP's DeviceID) reaches the saved settings of that system.
        Choose(SystemType.TPP);
        NotificationIcon.Manager.GetCurrentSelection();
        Assert.StartsWith("DEVICE-", Settings.Load().ClinicalGet(SystemType.TPP)["DeviceID"]);
    }

    [Fact]
    public void FileRecordSummary_WithTpp_IsFiledIntoTheTppRecord()
    {
        Choose(SystemType.TPP);
        var filed = FileSummary();
        Assert.True(filed.Success, filed.ErrorMessage);
        Assert.Contains("average 144/86, latest 141/84, target 145/85", NotificationIcon.Manager.GetPelsaRoClinData("9000000033").Data);
    }

    [Fact]
    public void FileRecordSummary_WithEmis_IsFiledIntoTheEmisRecord()
    {
        Choose(SystemType.Emis);
        var filed = FileSummary();
        Assert.True(filed.Success, filed.ErrorMessage);
        Assert.Contains("O/E - Systolic BP reading", NotificationIcon.Manager.GetPelsaRoClinData("1003").Data);
    }

    [Fact]
    public void FileRecordSummary_WithoutACurrentPatient_SaysSo()
    {
        Choose(SystemType.Semble);
        Assert.Equal("Failed to get NHS Number\r\rNot Implemented", FileSummary().ErrorMessage);
        Choose(SystemType.Cliniko);
        Assert.StartsWith("Failed to get NHS Number\r\rCliniko patient selection requires the browser extension", FileSummary().ErrorMessage);
    }

    /// <summary>Waits for the modal box with this title and closes it, as the user does.</summary>
    static void Answer(string title) => Answer(title, box => box.Close());

    static readonly HashSet<System.Windows.Forms.Form> Answered = [];

    /// <summary>
    /// The open forms, read under the lock with which Mono adds and removes them: the splash's own
    /// UI thread opens and closes its form meanwhile, and a read that met that change would throw.
    /// </summary>
    internal static List<System.Windows.Forms.Form> OpenForms()
    {
        lock (System.Windows.Forms.Application.OpenForms) return System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToList();
    }

    /// <summary>Waits for a window with this title, not answered before, and answers it on its own thread.</summary>
    internal static void Answer(string title, Action<System.Windows.Forms.Form> answer)
    {
        for (int i = 0; i < 1200; i++)
        {
            var box = OpenForms().FirstOrDefault(f => f.Text == title && f.Visible && !Answered.Contains(f));
            if (box != null)
            {
                Answered.Add(box);
                box.BeginInvoke(new Action(() => answer(box)));
                return;
            }
            Thread.Sleep(50);
        }
        throw new TimeoutException("No box titled " + title + " among " + string.Join("|", OpenForms().Select(f => f.GetType().Name + ":" + f.Text + ":" + f.Visible)));
    }

    internal static T Field<T>(System.Windows.Forms.Form form, string name) =>
        (T)form.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(form)!;

    /// <summary>
    /// Runs open on a UI thread of its own, then act on the window it opened, and pumps that
    /// thread's messages until the window is gone. The window's awaits resume on the thread pool
    /// and reach it through Invoke, which this pump serves.
    /// </summary>
    internal static (T Window, Thread Ui) OpenWindow<T>(Action open, Action<T> act) where T : System.Windows.Forms.Form
    {
        T window = null!;
        var ui = new Thread(() =>
        {
            System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
            open();
            window = OpenForms().OfType<T>().Single();
            act(window);
            while (!window.IsDisposed) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(20); }
        }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        for (int i = 0; i < 200 && window == null; i++) Thread.Sleep(50);
        return (window, ui);
    }

    /// <summary>
    /// The floating bar's Register button with the clinical system's current patient; then, as the
    /// user does, the patient's email is typed in, Submit pressed and the box with this title
    /// answered. Returns the form's messages.
    /// </summary>
    static List<string> RegisterNewPatient(string email, string title, bool addRx = false)
    {
        var (form, ui) = OpenWindow<FormNewPt>(FloatActions.NewPtAction, form =>
        {
            Field<System.Windows.Forms.TextBox>(form, "inputEmail").Text = email;
            Field<System.Windows.Forms.Button>(form, "buttonSubmit").PerformClick();
        });
        List<string> Messages() => Field<System.Windows.Forms.ListView>(form, "listViewDetails").Items.Cast<System.Windows.Forms.ListViewItem>().Select(m => m.Text).ToList();
        // A message from another thread reaches the list on the form's UI thread, though the list
        // (in the hidden details panel) has no window yet.
        int listThread = 0;
        Field<System.Windows.Forms.ListView>(form, "listViewDetails").InvokeIfRequired(() => listThread = Thread.CurrentThread.ManagedThreadId);
        Assert.Equal(ui.ManagedThreadId, listThread);
        Answer(title);
        // Closed only once Submit has finished: filed after success, or buttons back after the error.
        bool Finished() => title == "Error" ? Field<System.Windows.Forms.Button>(form, "buttonSubmit").Enabled : Messages().Last().EndsWith("Clinical System.");
        for (int i = 0; i < 100 && !Finished(); i++) Thread.Sleep(50);
        var messages = Messages();
        if (addRx)
        {
            // Add Rx closes the form itself once PelsaRo is opened at the new patient's medication.
            form.BeginInvoke(new Action(() => Field<System.Windows.Forms.Button>(form, "AddRx").PerformClick()));
        }
        else form.BeginInvoke(new Action(form.Close));
        Assert.True(ui.Join(10000));
        return messages;
    }

    [Fact]
    public void RegisterNewPatient_CreatesTheClinicalSystemsPatientAndFilesTheCode()
    {
        Choose(SystemType.Emis);
        // The user has Peter Shaw's record open in EMIS.
        var emisStore = (System.Xml.Linq.XElement)typeof(EM_PACC.PatientAccessEMISWebV4_3).GetProperty("Store", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!.GetValue(null)!;
        emisStore.SetAttributeValue("SelectedPatient", "1001");
        try
        {
            int Monitoring() => System.Text.RegularExpressions.Regex.Matches(NotificationIcon.Manager.GetResearchRecord("1001").Data, "Telehealth hypertension monitoring").Count;
            int before = Monitoring();
            var opened = PelsaRoServerStandIn.OpenedCount;
            var messages = RegisterNewPatient("peter.shaw@example.org", "Optimise BP", addRx: true);
            Assert.Equal("Successfully filed Code to Clinical System.", messages.Last());
            Assert.Equal(before + 1, Monitoring());
            // Add Rx: EMIS's medication went into an import draft, and PelsaRo opens at it.
            Assert.Matches("a4=patient%2Fp-[0-9a-f]+%2Fmedication%2Fnew-medication%3FimportDraftId%3Dd-", PelsaRoServerStandIn.WaitForOpenedUrl("callbackApp", opened));
        }
        finally { emisStore.SetAttributeValue("SelectedPatient", "1003"); }

        // TPP's current patient is already registered: the server's error is shown and nothing is filed.
        Choose(SystemType.TPP);
        Assert.DoesNotContain("Successfully filed Code to Clinical System.", RegisterNewPatient("mark.cole@example.org", "Error"));
    }

    [Fact]
    public void ResearchRecords_AreReadAndAnalysed_ForEmisAndTpp()
    {
        Choose(SystemType.Emis);
        var match = NotificationIcon.Manager.GetMatchedPatient("9876543210").Data.Single();
        var emis = ResearchRecordAnalysis.Analyse("9876543210", NotificationIcon.Manager.GetResearchRecord(match.ClinicalSystemId).Data, ["Blood pressure"], false, false);
        Assert.Contains(emis, e => e.IncludedInSummary);

        Choose(SystemType.TPP);
        var tpp = ResearchRecordAnalysis.Analyse("9434765919", NotificationIcon.Manager.GetResearchRecord("9434765919").Data, ["Telehealth"], true, false);
        Assert.Contains(tpp, e => e.IncludedInSummary);

        Choose(SystemType.Cliniko);
        Assert.Equal("Research Analysis is not available for this clinical system.", NotificationIcon.Manager.GetResearchRecord("3301").ErrorMessage);
    }

    /// <summary>
    /// Settings → Research Analysis with EMIS: the batch is run from the form's Start button, and
    /// each CSV export is saved through the Save As dialog, as the user does.
    /// </summary>
    [Fact]
    public void ResearchAnalysis_RunsTheBatchAndExportsBothCsvFiles()
    {
        Choose(SystemType.Emis);
        var (form, ui) = OpenWindow<ResearchAnalysisForm>(ResearchAnalysisForm.Open, form =>
        {
            // Peter Shaw, and a number whose check digit is wrong.
            Field<System.Windows.Forms.TextBox>(form, "_numbers").Text = "987 654 3210\r\n1234567890";
            Field<System.Windows.Forms.Button>(form, "_start").PerformClick();
        });
        string Status() => Field<System.Windows.Forms.Label>(form, "_status").Text;
        void WaitFor(string status) { for (int i = 0; i < 600 && !Status().StartsWith(status); i++) Thread.Sleep(50); }
        WaitFor("Completed");
        Assert.StartsWith("Completed: 2 patients;", Status());

        string[] Export(string button, string fileName, string status)
        {
            var file = Path.Combine(TestEnvironment.AppData, fileName);
            form.BeginInvoke(new Action(Field<System.Windows.Forms.Button>(form, button).PerformClick));
            Answer("Save As", dialog =>
            {
                dialog.Controls.OfType<System.Windows.Forms.ComboBox>().Single(c => c.Text == fileName).Text = file;
                dialog.Controls.OfType<System.Windows.Forms.Button>().Single(b => b.Text == "Save").PerformClick();
            });
            WaitFor(status);
            return File.ReadAllLines(file);
        }
        var summary = Export("_exportSummary", "ResearchSummary.csv", "Patient summary CSV exported");
        // Register new patient may have filed a monitoring entry into this record first.
        Assert.Matches("^\"9876543210\",\"Analysed\",\"[12]\"", summary[1]);
        Assert.StartsWith("\"1234567890\",\"Failed\",\"\"", summary[2]);
        var events = Export("_exportEvents", "ResearchIncludedEvents.csv", "Included events CSV exported");
        Assert.All(events.Skip(1), e => Assert.StartsWith("\"9876543210\",", e));
        Assert.Contains(events, e => e.Contains(",\"Blood pressure\","));
        form.BeginInvoke(new Action(form.Close));
        Assert.True(ui.Join(10000));
    }

    /// <summary>
    /// EMIS Settings: Refresh asks for a test patient's EMIS number, lists the practice's
    /// clinicians and sites from EMIS and keeps them in ActiveUsers.json and Sites.json; the
    /// clinician and site chosen are what Save writes and the restart's manager uses.
    /// </summary>
    [Fact]
    public void EmisSettingsRefresh_ListsCliniciansAndSites_AndSaveKeepsTheChoice()
    {
        Choose(SystemType.Emis);
        var (form, ui) = OpenWindow<SettingsUI>(() => new SettingsUI().Show(), form => Field<System.Windows.Forms.Button>(form, "buttonRefresh").PerformClick());
        Answer("Site Details", prompt =>
        {
            prompt.Controls.OfType<System.Windows.Forms.TextBox>().Single().Text = "1003";
            prompt.Controls.OfType<System.Windows.Forms.Button>().Single(b => b.Text == "OK").PerformClick();
        });
        var clinicians = Field<System.Windows.Forms.ComboBox>(form, "comboBoxGPList");
        var sites = Field<System.Windows.Forms.ComboBox>(form, "comboBoxSiteList");
        for (int i = 0; i < 200 && sites.Items.Count == 0; i++) Thread.Sleep(50);
        Assert.Contains("nursepike", File.ReadAllText(Path.Combine(TestEnvironment.AppData, "PelsaRo", "ActiveUsers.json")));
        Assert.Contains("Valley Branch", File.ReadAllText(Path.Combine(TestEnvironment.AppData, "PelsaRo", "Sites.json")));

        form.Invoke(new Action(() =>
        {
            clinicians.SelectedValue = "nursepike";
            sites.SelectedValue = "22";
            // Save's own step before it restarts the app (the restart would end this test run).
            typeof(SettingsUI).GetMethod("Save_Action", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(form, null);
            form.Dispose();
        }));
        Assert.True(ui.Join(10000));
        NotificationIcon.SetManager();
        var saved = NotificationIcon.Manager.Settings;
        Assert.Equal(("nursepike", "502", "22", "Valley Branch"), (saved["tbUsername"], saved["PersonRefID"], saved["LocationRefID"], saved["LocationName"]));
    }

    /// <summary>EMIS chosen on a machine without EMIS: the tray starts with the Test manager, says so and opens Settings.</summary>
    [Fact]
    public void EmisNotInstalled_TheTrayFallsBackToTheTestManager_SaysSoAndOpensSettings()
    {
        var store = Path.Combine(Path.GetDirectoryName(typeof(EM_PACC.PatientAccessEMISWebV4_3).Assembly.Location)!, "emis-store.xml");
        File.Move(store, store + ".absent");
        try
        {
            Settings.Current.SystemType = SystemType.Emis;
            var opening = Task.Run(() => OpenWindow<SettingsUI>(() => new NotificationIcon(), _ => { }));
            Answer("Error");
            var (settings, ui) = opening.Result;
            Assert.IsType<PelsaRo.Test.Manager>(NotificationIcon.Manager);
            Assert.True(NotificationIcon.EmisUnavailableOnThisMachine);
            settings.Invoke(new Action(() => { NotificationIcon.TrayIcon.Visible = false; settings.Dispose(); }));
            Assert.True(ui.Join(10000));
        }
        finally
        {
            File.Move(store + ".absent", store);
            NativeMessagingService.Stop();
        }
    }

    /// <summary>The floating bar's Register and File buttons with a browser-only system: a box points to the extension, no form opens.</summary>
    [Fact]
    public void BrowserOnlySystems_FloatingBarButtonsPointToTheBrowserExtension()
    {
        foreach (var system in new[] { SystemType.ViewerApp, SystemType.ExternalBrowser })
        {
            Choose(system);
            var ui = new Thread(() =>
            {
                System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;
                FloatActions.NewPtAction();
                FloatActions.FileRecordAction_Wpf();
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            var messages = new List<string>();
            void Read(System.Windows.Forms.Form box) { messages.Add(Field<string>(box, "msgbox_text")); box.Controls.OfType<System.Windows.Forms.Button>().Single().PerformClick(); }
            Answer("Optimise BP", Read);
            Answer("Optimise BP", Read);
            Assert.True(ui.Join(10000));
            Assert.All(messages, m => Assert.StartsWith("This button is not used for this Clinical System. Please use the Browser Extension.", m));
            Assert.Equal(2, messages.Count);
            Assert.Empty(OpenForms().OfType<FormNewPt>());
            Assert.Empty(OpenForms().OfType<FormFileSummary>());
        }
    }
}
