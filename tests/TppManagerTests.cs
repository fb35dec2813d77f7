/*
 * Runs the TPP Manager against the local TppIntegration program, which TppStandIn starts once for
 * TppManagerTests. TppNothingListeningTests shares the collection, so it never runs while that
 * program is up. The tests cover site, users and selection, demographics and matching, previous
 * data, medication and research records, filing a new patient and a summary, and filing after the
 * record is opened. They also cover error replies and two failure paths: no reply at all, and an
 * unreadable reply whose patient text must stay out of the log.
 */
using Newtonsoft.Json.Linq;
using PelsaRo.Interface;
using PelsaRo.TPP;
using PelsaRo.Utilities;
using PelsaRo.Utilities.Classes;
using Xunit;

namespace PelsaRo.Tests;

public sealed class TppStandIn() : IDisposable
{
    readonly StandIn standIn = new("TppIntegration");
    public void Dispose() => standIn.Dispose();
}

[CollectionDefinition("TPP port", DisableParallelization = true)]
public class TppPort { }

[Collection("TPP port")]
public class TppManagerTests(TppStandIn _) : IClassFixture<TppStandIn>
{
    /// <summary>
    /// Only the API key is set, and one test varies it to get the key-refused reply.
    /// </summary>
    internal static Manager NewManager(string apiKey = "TPP-TEST-KEY") =>
        new() { Settings = new Settings { ["APIKey"] = apiKey }, Audit = new Audit() };

    /// <summary>
    /// One summary shared by the filing tests: an average reading, a medication and one READ2 coded
    /// event.
    /// </summary>
    internal static PelsaRoClinData Summary() => new()
    {
        AvSBP = "135", AvDBP = "85", TimeTaken = new DateTime(2024, 5, 1, 9, 30, 0),
        BPFullText = "Average 135/85 over 7 days", CurrentTitratingMedication = "Ramipril 5mg",
        CodedEvents = [new PelsaRoCodedEvent { OccurredOn = new DateTime(2024, 4, 2), Scheme = "READ2", Code = "137R.", Description = "Current smoker" }],
    };

    [Fact]
    public void SiteUsersAndCurrentSelection()
    {
        IManager manager = NewManager();
        var site = manager.GetSiteDetails();
        Assert.True(site.Success);
        Assert.Equal("Riverside Medical Practice", site.Data.Name);
        Assert.Equal("Y01234", site.Data.ODS);
        Assert.Equal(("Millbridge", "Westshire", "WS1 2AB"), (site.Data.Address.Town, site.Data.Address.County, site.Data.Address.Postcode));

        var users = manager.GetUsers("");
        Assert.Equal(["Alice Moss", "Ben Hart"], users.Data.Select(u => u.FullName));
        Assert.Equal("amoss", users.Data[0].Username);

        // Asking for the current selection also stores a DeviceID setting that starts with
        // 'DEVICE-'.
        Assert.Equal("9000000033", manager.GetCurrentSelection().Data);
        Assert.StartsWith("DEVICE-", manager.Settings["DeviceID"]);
        // The site list fails for TPP while the site details succeed.
        Assert.False(manager.GetSiteList("").Success);
    }

    [Fact]
    public void DemographicsAndPatientMatch()
    {
        IManager manager = NewManager();
        var patient = manager.GetCurrentDemographics("9434765919");
        Assert.True(patient.Success);
        Assert.Equal(("Ann", "Lee", "Female", "9434765919"), (patient.Data.FirstName, patient.Data.LastName, patient.Data.Sex, patient.Data.ClinicalSystemId));
        Assert.Equal("ann.lee@example.org", patient.Data.EmailAddress);

        var matched = manager.GetMatchedPatient("Ann*Lee");
        Assert.True(matched.Success);
        Assert.Equal("9434765919", matched.Data.Single().NhsNumber);
        Assert.Equal(new DateTime(1956, 3, 14), matched.Data.Single().DateOfBirth);
    }

    [Fact]
    public void PreviousDataRxAndResearchRecord()
    {
        var manager = NewManager();
        var previous = manager.GetPelsaRoClinData("9434765919");
        Assert.True(previous.Success);
        // Previous data here has its lines separated by newlines with none at the end, unlike the
        // read-back after filing below.
        Assert.Equal("Blood pressure recorded by patient at home\naverage 142/88 over 7 days\nTitrating Amlodipine 5mg", previous.Data);

        var rx = JArray.Parse(manager.GetRxClinData("9434765919").Data);
        var amlodipine = Assert.Single(rx);
        Assert.Equal("Amlodipine", (string)amlodipine["matchedMedicationName"]!);
        Assert.Equal("2024-02-01", (string)amlodipine["startDate"]!);

        var research = manager.GetResearchRecord("9434765919");
        Assert.True(research.Success);
        // Reminders come from a separate call, and the research record includes a medication name.
        Assert.Contains("Annual blood pressure review", manager.GetCurrentReminders("9434765919").Data);
        Assert.Contains("Paracetamol 500mg tablets", research.Data);
    }

    [Fact]
    public void NewPatientThenFileSummary_IsReadBackAsPreviousData()
    {
        IManager manager = NewManager();
        Assert.Equal("Not an PelsaRo User.", manager.GetPelsaRoClinData("9000000009").ErrorMessage);

        // For TPP the NHS number and the PID are the same value.
        Assert.True(manager.UpdateClinicalSystemNewPt("9000000009", "9000000009", 140, 90).Success);
        Assert.Equal("No previous PelsaRo Data stored.", manager.GetPelsaRoClinData("9000000009").ErrorMessage);

        var filed = manager.UpdateClinicalSystemFileSummary("9000000009", "9000000009", Summary());
        Assert.True(filed.Success);
        // The filing reply reports three events filed for this summary.
        Assert.Contains("<EventsFiled>3</EventsFiled>", filed.Data);
        var previous = manager.GetPelsaRoClinData("9000000009");
        // Read-back joins BPFullText and the medication with a space and ends with a newline:
        // 'Average 135/85 over 7 days' + ' ' + 'Ramipril 5mg' + '\n'.
        Assert.Equal("Average 135/85 over 7 days Ramipril 5mg\n", previous.Data);
        Assert.Contains("Code=\"137R.\"", manager.GetResearchRecord("9000000009").Data);
    }

    [Fact]
    public void OpenRecord_WritesRetryWithLeaveRecordOpen()
    {
        var manager = NewManager();
        // Opening the record returns no error message.
        Assert.Null(manager.OpenPatientRecord("9111111111").ErrorMessage);

        // After the record is opened, the filing returns the retry-success marker as its Data
        // instead of the reply text. The new-patient call below does the same without a CallType.
        var summary = manager.UpdateClinicalSystemFileSummary("9111111111", "9111111111", Summary(), CallType: 3);
        Assert.True(summary.Success);
        Assert.Equal(Manager.OpenRecordRetrySuccessMarker, summary.Data);

        var newPt = manager.UpdateClinicalSystemNewPt("9111111111", "9111111111");
        Assert.Equal(Manager.OpenRecordRetrySuccessMarker, newPt.Data);
        Assert.True(manager.GetPelsaRoClinData("9111111111").Success);
    }

    [Fact]
    public void ErrorReplies_BadKeyUnknownPatientAndEmptyResponse()
    {
        var badKey = NewManager("WRONG").GetCurrentSelection();
        Assert.False(badKey.Success);
        Assert.Equal("The API key is not recognised.", badKey.ErrorMessage);

        IManager manager = NewManager();
        var unknown = manager.GetCurrentDemographics("1234567890");
        Assert.False(unknown.Success);
        Assert.Equal("No patient found with NHS number 1234567890.", unknown.ErrorMessage);

        var none = manager.GetMatchedPatient("Zed*Nobody");
        Assert.False(none.Success);
        Assert.Equal("Permanent error, unspecified OR No patient found", none.ErrorMessage);
        // ClinicalLive succeeds with the key set and fails with empty settings.
        Assert.True(NewManager().ClinicalLive().Success);
        Assert.False(new Manager { Settings = new Settings(), Audit = new Audit() }.ClinicalLive().Success);
    }
}

[Collection("TPP port")]
public class TppNothingListeningTests
{
    [Fact]
    public void NothingListening_FailsWithUnknownFilingOutcome()
    {
        IManager manager = TppManagerTests.NewManager();
        var selection = manager.GetCurrentSelection();
        Assert.False(selection.Success);
        // With no program listening, the failure carries the connection-refused text.
        Assert.Contains("refused", selection.ErrorMessage, StringComparison.OrdinalIgnoreCase);

        var filed = manager.UpdateClinicalSystemFileSummary("9434765919", "9434765919", TppManagerTests.Summary());
        Assert.False(filed.Success);
        // Filing with no reply fails and reports UnknownFilingOutcomeMarker as its Data.
        Assert.Equal(Manager.UnknownFilingOutcomeMarker, filed.Data);
    }

    [Fact]
    public void UnreadableReply_FailsTheSearch_AndLogsNoPatientText()
    {
        var port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 40700);
        port.Start();
        var replies = Task.Run(() =>
        {
            // Each connection gets the same 14 bytes, which hold a patient name and a cut-off tag.
            // Stop makes AcceptTcpClient throw a SocketException, which ends the loop.
            try { while (true) using (var client = port.AcceptTcpClient()) client.GetStream().Write(System.Text.Encoding.ASCII.GetBytes("Ann Lee <Resp\n"), 0, 14); }
            catch (System.Net.Sockets.SocketException) { }
        });
        var lines = new LogLines();
        // LogLines collects every logged message, and the finally block sets Log.Logger back to
        // null.
        Log.Logger = lines;
        try
        {
            var search = TppManagerTests.NewManager().GetMatchedPatient("Ann*Lee");
            Assert.False(search.Success);
            Assert.Equal("The TPP reply could not be read.", search.ErrorMessage);
            // Locking the list matches the lock LogLines takes while adding, so no message is
            // appended during the check.
            lock (lines) Assert.DoesNotContain(lines, l => l.Contains("Ann"));
        }
        finally
        {
            Log.Logger = null;
            port.Stop();
        }
    }
}
