/*
 * Exercises the EMIS Manager against a local host that keeps one shared patient store and sign-in
 * session. Each test builds a Manager with NewManager, calls it mostly through IManager, and
 * checks the Result's Success, Data or ErrorMessage. The tests cover reading sites, users, the
 * selection, demographics and matches, and filing a new patient and a summary, then reading both
 * back. They also cover a refused sign-in, signing in again after another manager's sign-in
 * replaces the session, and failure messages.
 */
using Newtonsoft.Json.Linq;
using PelsaRo.Emis;
using PelsaRo.Interface;
using PelsaRo.Utilities;
using PelsaRo.Utilities.Classes;
using Xunit;

namespace PelsaRo.Tests;

/// <summary>The EMIS host stand-in keeps one process-wide store and session, so these run one at a time.</summary>
[CollectionDefinition("EMIS host", DisableParallelization = true)]
public class EmisHost { }

[Collection("EMIS host")]
public class EmisManagerTests
{
    /// <summary>
    /// Builds a fresh Manager with its own Audit. supplierId is the only setting a caller can
    /// change, and only the refused sign-in test passes another value.
    /// </summary>
    internal static Manager NewManager(string supplierId = "PELSARO-SUPPLIER") => new()
    {
        Audit = new Audit(),
        Settings = new Settings
        {
            ["tbUsername"] = "drgrey", ["SupplierID"] = supplierId, ["CDB"] = "50001", ["tbWebServerAddress"] = "127.0.0.1:8093",
            ["PersonRefID"] = "501", ["PersonGUID"] = "6f1c2a4e-0001-4000-8000-000000000501", ["LocationRefID"] = "21",
            ["LocationName"] = "Hillside Main Site", ["tbReceivingOrganisation"] = "50001", ["tbSendingOrganisation"] = "A50001",
        },
    };

    [Fact]
    public void AvailabilitySitesAndUsers()
    {
        // IsAvailable reports through an out string, which becomes the assertion message when it
        // returns false.
        Assert.True(Manager.IsAvailable(out var error), error);
        IManager manager = NewManager();

        var sites = manager.GetSiteList("1001");
        Assert.True(sites.Success);
        Assert.Equal(["Hillside Main Site|Main Surgery|11", "Valley Branch|Branch Surgery|12"],
            sites.Data.Select(s => s.LocationName + "|" + s.LocationTypeDescription + "|" + s.LocationTypeRefID));

        var users = manager.GetUsers("1001");
        Assert.Equal(["drgrey", "nursepike"], users.Data.Select(u => u.Username));
        Assert.Equal("Helen Grey", users.Data[0].FullName);
        Assert.Equal("501", users.Data[0].PersonRefID);
        // GetUsersORG is not on IManager, so the cast to Manager is needed. With an empty argument
        // it still returns both users, with Jo Pike second.
        Assert.Equal("Jo Pike", ((Manager)manager).GetUsersORG("").Data[1].FullName);
        Assert.False(manager.GetSiteDetails().Success);
    }

    [Fact]
    public void SelectionDemographicsAndMatch()
    {
        IManager manager = NewManager();
        // The host's current selection is PID 1003, not the 1001 the other calls pass in.
        Assert.Equal("1003", manager.GetCurrentSelection().Data);

        var patient = manager.GetCurrentDemographics("1001");
        Assert.Equal(("Peter", "Shaw", "9876543210", "1001"), (patient.Data.FirstName, patient.Data.LastName, patient.Data.NhsNumber, patient.Data.ClinicalSystemId));
        Assert.Equal("peter.shaw@example.org", manager.GetCurrentDemographicsEmail("1001").Data.EmailAddress);

        Assert.Equal("1001", manager.GetMatchedPatient("Peter*Shaw").Data.Single().ClinicalSystemId);
        // A ten-digit search returns Rita, and the same number is filed later as the NHS number of
        // PID 1002.
        Assert.Equal("Rita", manager.GetMatchedPatient("9000000017").Data.Single().FirstName);
    }

    [Fact]
    public void PreviousDataRxAndResearchRecord()
    {
        IManager manager = NewManager();
        var previous = manager.GetPelsaRoClinData("1001");
        Assert.True(previous.Success);
        Assert.Equal(" Blood pressure recorded by patient at home\n Titrating Ramipril 5mg\n", previous.Data);

        var ramipril = Assert.Single(JArray.Parse(manager.GetRxClinData("1001").Data));
        Assert.Equal("Ramipril", (string)ramipril["matchedMedicationName"]!);
        Assert.Equal("2024-02-02", (string)ramipril["startDate"]!);
        Assert.Equal(1, (int)ramipril["timeOfDay"]!);

        Assert.Contains("Omeprazole 20mg capsules", manager.GetResearchRecord("1001").Data);
    }

    [Fact]
    public void NewPatientThenFileSummary_IsReadBackAsPreviousData()
    {
        IManager manager = NewManager();
        // The location name holds &, < and >, so the filing below runs with characters that XML
        // text has to escape.
        manager.Settings["LocationName"] = "Hillside & Vale <Main>";
        Assert.Equal("Not an PelsaRo User.", manager.GetPelsaRoClinData("1002").ErrorMessage);

        // Filing PID 1002 as a new patient turns the 'Not an PelsaRo User.' reply into 'No
        // previous PelsaRo Data stored.' until a summary is filed.
        Assert.True(manager.UpdateClinicalSystemNewPt("9000000017", "1002", 135, 85).Success);
        Assert.Equal("No previous PelsaRo Data stored.", manager.GetPelsaRoClinData("1002").ErrorMessage);
        Assert.DoesNotContain("Target systolic", manager.GetResearchRecord("1002").Data);

        var summary = new PelsaRoClinData
        {
            AvSBP = "138", AvDBP = "86", TimeTaken = new DateTime(2024, 5, 1), BPFullText = "Average 138/86 over 7 days",
            CurrentTitratingMedication = "Amlodipine 5mg",
            CodedEvents = [new PelsaRoCodedEvent { OccurredOn = new DateTime(2024, 4, 2), Scheme = "READ2", Code = "137R.", Description = "Current smoker" }],
        };
        Assert.True(manager.UpdateClinicalSystemFileSummary("9000000017", "1002", summary).Success);
        // Read-back lists one description per line, each with a leading space. The lines are the
        // home-recording line, one line each for AvSBP and AvDBP, the titrating medication, and
        // the coded event's description. BPFullText does not appear.
        Assert.Equal(" Blood pressure recorded by patient at home\n O/E - Systolic BP reading\n O/E - Diastolic BP reading\n Amlodipine 5mg\n Current smoker\n",
            manager.GetPelsaRoClinData("1002").Data);
        Assert.Contains("<Value>138</Value>", manager.GetResearchRecord("1002").Data);
    }

    [Fact]
    public void SignInRefused_ExpiredSessionSignsInAgain_FailedOutcome()
    {
        var refused = NewManager("OTHER-SUPPLIER").GetCurrentSelection();
        Assert.False(refused.Success);
        Assert.Contains("Outcome 3 - Unmatched Supplier ID", refused.ErrorMessage);

        IManager first = NewManager();
        Assert.True(first.GetCurrentSelection().Success);
        Assert.True(NewManager().GetCurrentSelection().Success); // its sign-in expires the first session
        // The first manager, whose session was replaced, still gets data, so its expired session
        // is signed in again.
        Assert.Equal("1003", first.GetCurrentSelection().Data);
        NewManager().GetCurrentSelection();
        Assert.Equal("Peter", first.GetMatchedPatient("Peter*Shaw").Data.Single().FirstName);

        var unknown = first.GetCurrentDemographics("4242");
        Assert.False(unknown.Success);
        Assert.Equal("GetPatientDemographics Failed for PID:4242 - Outcome -1 - Error: Patient 4242 not found.", unknown.ErrorMessage);
        Assert.Contains("Outcome 3 - Error: No patient found.", first.GetMatchedPatient("Nobody").ErrorMessage);
        Assert.Equal("PID not an Interger?", first.GetUsers("abc").ErrorMessage);
    }
}
