/*
 * Unit-level tests for the audit hash chain, saved settings and per-system clinical keys, server
 * URL parsing, target blood-pressure rules, the request each APIType produces, native-messaging
 * URL parsing, the splash screen and tray start-up. DesktopWebApiTests answers one request at a
 * time with its own HttpListener on the client's server address, so each call's method, path, body
 * and practice header can be checked. Every class joins the Desktop collection, whose definition
 * turns off parallel runs because these tests change shared static state. Tests that change
 * Settings.Current or the audit logger set them back afterwards.
 */
using System.Net;
using System.Text;
using System.Windows.Forms;
using PelsaRo.Desktop;
using PelsaRo.Utilities;
using Xunit;

namespace PelsaRo.Tests;

/// <summary>The desktop keeps process-wide state (Settings.Current, the tray, the UrlPipe server), so these run one at a time.</summary>
[CollectionDefinition("Desktop", DisableParallelization = true)]
public class DesktopState { }

[Collection("Desktop")]
public class DesktopSettingsTests
{
    [Fact]
    public void Audit_EachRecordCarriesWhatItsChainedHashIsMadeOf()
    {
        // Collects the logged lines so the audit records can be read back.
        var lines = new LogLines();
        var logger = AuditDesktop.Logger;
        AuditDesktop.Logger = lines;
        try
        {
            var audit = new AuditDesktop();
            audit.Add(Audit.Code.API_Success, "first");
            audit.Add(Audit.Code.API_Success, "second");
            var records = lines.Where(l => l.StartsWith("{AuditID:")).ToList();
            // Group 1 is the record up to and including PHash, group 2 the PHash value, group 3
            // the time, group 4 the Hash.
            var record = System.Text.RegularExpressions.Regex.Match(records.Last(), @"^(\{.*,PHash:(.*)),Time:(.*),Hash:(.*)\}$");
            Assert.True(record.Success, records.Last());
            // Recomputes the hash from the record's time, its previous hash and its text up to
            // PHash with the closing brace added; it must equal the stored Hash.
            Assert.Equal(record.Groups[4].Value, audit.CalculateHash(DateTime.Parse(record.Groups[3].Value), record.Groups[2].Value, record.Groups[1].Value + "}"));
            // The first record's Hash must equal the second's PHash, which is what links the
            // chain.
            Assert.EndsWith(",Hash:" + record.Groups[2].Value + "}", records[0]);
        }
        finally
        {
            AuditDesktop.Logger = logger;
        }
    }

    [Fact]
    public void Settings_SaveAndLoad_KeepEachSystemsClinicalKeys()
    {
        var settings = Settings.Current;
        // Expects the values the test environment seeded, which other tests restore.
        Assert.Equal("TEST-SITE", settings.User.Username);
        Assert.Equal(TestEnvironment.ServerApi, settings.ServerAPI.URL);

        settings.SystemType = SystemType.TPP;
        // Keys are stored per system type, so setting Cliniko's next must not overwrite TPP's.
        settings.ClinicalSet(new Dictionary<string, string> { ["APIKey"] = "TPP-KEY" });
        settings.SystemType = SystemType.Cliniko;
        settings.ClinicalSet(new Dictionary<string, string> { ["APIKey"] = "CLINIKO-KEY", ["tbWebServerAddress"] = "http://127.0.0.1:7480" });
        settings.SetClinicalDebug(true);
        settings.Position("FormNewPt").Point = new System.Drawing.Point(40, 50);
        settings.Save(false);
        // A save with backup: true also writes the .bak file checked below.
        settings.Save(backup: true);

        var loaded = Settings.Load();
        Assert.Equal(SystemType.Cliniko, loaded.SystemType);
        Assert.Equal("CLINIKO-KEY", loaded.ClinicalGet()["APIKey"]);
        Assert.Equal("TPP-KEY", loaded.ClinicalGet(SystemType.TPP)["APIKey"]);
        // The debug flag set above is read back as the string "True" under TPP's keys.
        Assert.Equal("True", loaded.ClinicalGet(SystemType.TPP)["ClinDebug"]);
        // A system that was never given keys returns an empty set, not an error.
        Assert.Empty(loaded.ClinicalGet(SystemType.Semble));
        Assert.Equal(new System.Drawing.Point(40, 50), loaded.Position("FormNewPt").Point);
        // A form whose position was never saved reports X as -1.
        Assert.Equal(-1, loaded.Position("Never saved").X);
        Assert.True(File.Exists(Settings.FilePath + ".bak"));

        // Puts back the debug flag and the Test system type for later tests.
        settings.SetClinicalDebug(false);
        settings.SystemType = SystemType.Test;
        settings.Save(false);
    }

    [Fact]
    public void Server_HostProtocolAndPort_FollowTheUrl()
    {
        var server = new Settings.TServer { URL = "https://clin.example.org:8443/app/" };
        Assert.Equal(("clin.example.org", "https", 8443), (server.Host, server.Protocol, server.Port));
        server.URL = "https://clin.example.org/";
        // With no port in the URL, Port is null even for https.
        Assert.Null(server.Port);
        server.URL = "not a url";
        // An unparseable URL gives an empty host rather than throwing.
        Assert.Equal("", server.Host);
    }

    [Fact]
    public void TargetBp_PracticeAgeRuleAndPersonalOverride()
    {
        // There is no over-age diastolic, so over-age patients keep the practice's default
        // diastolic of 90.
        var practice = new Settings.TPracticeSelection
        {
            DefaultTargetSystolic = 140, DefaultTargetDiastolic = 90,
            TargetBpOverAge = 80, OverAgeTargetSystolic = 150,
        };
        var fallback = new Settings.TTargetBP();
        // An empty target defaults to 135/85.
        Assert.Equal((135, 85), (fallback.Systolic, fallback.Diastolic));
        var young = practice.GetTargetBP(fallback, DateTime.Today.AddYears(-50));
        Assert.Equal((140, 90), (young.Systolic, young.Diastolic));
        // Exactly 80 today counts as over the age, so the boundary is inclusive: 150/90.
        var justEighty = practice.GetTargetBP(fallback, DateTime.Today.AddYears(-80));
        Assert.Equal((150, 90), (justEighty.Systolic, justEighty.Diastolic));
        // One day short of 80 keeps the default 140.
        var notYetEighty = practice.GetTargetBP(fallback, DateTime.Today.AddYears(-80).AddDays(1));
        Assert.Equal(140, notYetEighty.Systolic);
        // A practice with no targets uses the fallback even for a 90-year-old.
        var unset = new Settings.TPracticeSelection().GetTargetBP(fallback, DateTime.Today.AddYears(-90));
        Assert.Equal((135, 85), (unset.Systolic, unset.Diastolic));

        var settings = Settings.Current;
        settings.SetCurrentPractice("p1", "Oak", "B12345", 130, 80, null, null, null);
        // With no override, the practice default of 130 applies.
        Assert.Equal(130, settings.GetEffectiveTargetBP(DateTime.Today.AddYears(-40)).Systolic);
        settings.DefaultPatientTargetBP = new Settings.TTargetBP { Systolic = 125, Diastolic = 75 };
        // A personal target alone changes nothing until the override flag is set.
        Assert.Equal(130, settings.GetEffectiveTargetBP(DateTime.Today.AddYears(-40)).Systolic);
        settings.UsePersonalTargetBPOverride = true;
        Assert.Equal((125, 75), (settings.GetEffectiveTargetBP(DateTime.Today).Systolic, settings.GetEffectiveTargetBP(DateTime.Today).Diastolic));
        // The practice target stays 130 while the personal override is in effect.
        Assert.Equal(130, settings.GetPracticeTargetBP().Systolic);

        settings.UsePersonalTargetBPOverride = false;
        settings.DefaultPatientTargetBP = null;
        // Clearing the practice context leaves an empty practice id.
        settings.ClearPracticeContext();
        Assert.Equal("", settings.CurrentPractice.Id);
    }
}

[Collection("Desktop")]
public class DesktopWebApiTests
{
    /// <summary>One request as the server saw it, answered with the given status.</summary>
    static async Task<(string Method, string Path, string Body, string Practice)> Serve(HttpStatusCode status, Func<Task> call)
    {
        using var server = new HttpListener();
        server.Prefixes.Add(TestEnvironment.ServerApi);
        server.Start();
        // Reads the body, sets the given status, writes {"ok":true} and closes the response, then
        // returns the request details.
        var seen = server.GetContextAsync().ContinueWith(t =>
        {
            var request = t.Result.Request;
            var body = new StreamReader(request.InputStream).ReadToEnd();
            t.Result.Response.StatusCode = (int)status;
            var answer = Encoding.UTF8.GetBytes("{\"ok\":true}");
            t.Result.Response.OutputStream.Write(answer, 0, answer.Length);
            t.Result.Response.Close();
            return (request.HttpMethod, request.Url.PathAndQuery, body, request.Headers["X-Selected-Practice-Id"]);
        });
        await call();
        // Awaited after the call so the call's own result is already set when the request details
        // come back.
        return await seen;
    }

    [Fact]
    public async Task EveryApiTypeName_ReachesTheHandlerThatMakesItsRequest()
    {
        var progress = new Progress<int>();
        // Selects practice-7 so each request below must carry it in the practice header.
        Settings.Current.SetCurrentPractice("practice-7", "Oak", "B1", null, null, null, null, null);
        var cases = new (APIType Type, object Data, string Method, string Path)[]
        {
            (APIType.PostData, new { a = 1 }, "POST", "/api/x"),
            (APIType.GetWithParameter, "?patientId=5", "GET", "/api/x?patientId=5"),
            (APIType.GetData, "{}", "GET", "/api/x"),
            (APIType.NotifyCount, "", "GET", "/api/x"),
        };
        foreach (var c in cases)
        {
            PelsaRo.Utilities.Classes.Result<string> result = null!;
            // A fresh listener for each case, since Serve answers only one request.
            var seen = await Serve(HttpStatusCode.OK, async () => result = await WebAPI.TryAPI("api/x", c.Type, c.Data, progress));
            Assert.True(result.Success, c.Type.ToString());
            Assert.Equal((c.Method, c.Path, "practice-7"), (seen.Method, seen.Path, seen.Practice));
            // POST sends the data object serialised as JSON.
            if (c.Method == "POST") Assert.Equal("{\"a\":1}", seen.Body);
        }
        // Clears the practice selected for this test.
        Settings.Current.ClearPracticeContext();
    }

    [Fact]
    public async Task UnauthorisedNotificationCount_StopsWithoutSignIn_AndServerErrorsComeBack()
    {
        PelsaRo.Utilities.Classes.Result<string> result = null!;
        // A 401 on the notification count ends with an Unauthorized result code rather than
        // starting a sign-in.
        await Serve(HttpStatusCode.Unauthorized, async () => result = await WebAPI.TryAPI("api/clinician/notifications/count", APIType.NotifyCount, "", new Progress<int>()));
        Assert.False(result.Success);
        Assert.Equal(PelsaRo.Utilities.Audit.Code.Unauthorized, result.ResultCode);

        await Serve(HttpStatusCode.InternalServerError, async () => result = await WebAPI.CallGetAPI("api/clinician/patient/BasicModePatients?pageNumber=1"));
        Assert.False(result.Success);
        // The server's 500 comes back as the result's StatusCode.
        Assert.Equal(HttpStatusCode.InternalServerError, result.StatusCode);
    }
}

[Collection("Desktop")]
public class DesktopTrayTests
{
    [Fact]
    public void NativeMessaging_HandsThePatientFromTheListenerOn()
    {
        // TrySetResult ignores any later messages, so only the first hand-off is recorded.
        var received = new TaskCompletionSource<(string, string)>();
        NativeMessagingService.OpenPatient = (id, route) => received.TrySetResult((id, route));
        NativeMessagingService.Start();
        try
        {
            using var listener = TestEnvironment.StartListener(TestEnvironment.Framed("{\"url\": \"https://clin.example.org/patient/3f2a/medication/new\"}"));
            Assert.True(received.Task.Wait(30000));
            // From a path URL, the segment after patient is the id and everything after it is the
            // route.
            Assert.Equal(("3f2a", "medication/new"), received.Task.Result);
        }
        finally
        {
            NativeMessagingService.Stop();
        }

        // URLs with patientId and route query values are also accepted.
        Assert.True(NativeMessagingService.TryGetPatient("https://ext.example/open?patientId=77&route=blood-pressure", out var id, out var route));
        Assert.Equal(("77", "blood-pressure"), (id, route));
        // A URL without a patient id is rejected, as is text that is not a URL.
        Assert.False(NativeMessagingService.TryGetPatient("https://clin.example.org/patients", out _, out _));
        Assert.False(NativeMessagingService.TryGetPatient("not a url", out _, out _));
    }

    [Fact]
    public void Splash_ClosedRightAfterItIsAskedFor_Closes()
    {
        // The private static splashThread field is read through reflection; it goes back to null
        // once the splash thread has ended.
        var splashThread = typeof(Splash).GetField("splashThread", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        Splash.ShowSplashScreen();
        Splash.CloseForm();
        // Polls up to 10 s, since closing right after showing must still end the thread.
        for (int i = 0; i < 200 && splashThread.GetValue(null) != null; i++) Thread.Sleep(50);
        Assert.Null(splashThread.GetValue(null));
    }

    [Fact]
    public void Tray_StartsWithTheTestManager_WithoutWpf()
    {
        NativeMessagingService.OpenPatient = (_, _) => { };
        var items = new List<string>();
        var settingsOpened = false;
        // As Program.Main runs it: the tray in its own message loop.
        var ui = new Thread(() =>
        {
            var tray = new NotificationIcon();
            // The timer fires once the loop is running, so the clicks below run inside the loop.
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                items.AddRange(NotificationIcon.TrayIcon.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
                Click("Show Floating Window");
                Click("Hide Floating Window");
                Click("Settings");
                var settingsForm = Application.OpenForms.OfType<SettingsUI>().SingleOrDefault();
                settingsOpened = settingsForm != null;
                settingsForm?.Close();
                NotificationIcon.TrayIcon.Visible = false;
                // Exit's Application.Exit would end every later message loop of this test process.
                Application.ExitThread();
            };
            timer.Start();
            Application.Run(tray);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        // 60 seconds for start-up, clicks and exit.
        Assert.True(ui.Join(60000));

        Assert.IsType<PelsaRo.Test.Manager>(NotificationIcon.Manager);
        Assert.IsType<AuditDesktop>(NotificationIcon.Manager.Audit);
        Assert.Contains("Launch PelsaRo", items);
        Assert.Contains("Exit", items);
        Assert.True(settingsOpened);
    }

    /// <summary>
    /// Single throws unless exactly one menu item has this text; PerformClick raises that item's
    /// Click.
    /// </summary>
    static void Click(string text) =>
        NotificationIcon.TrayIcon.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == text).PerformClick();
}
