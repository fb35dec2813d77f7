/*
 * Runs the Semble Manager against the local SembleGraphQL program, which SembleStandIn starts once
 * per test class with the served certificate. The tests match patients by 'first*last' or '*',
 * read demographics, and read the newest PelsaRo record as previous data. They file a new-patient
 * record and a summary and read them back. They also check failures for a wrong token, an unknown
 * id and a different port.
 */
using PelsaRo.Interface;
using PelsaRo.Semble;
using PelsaRo.Utilities;
using PelsaRo.Utilities.Classes;
using Xunit;

namespace PelsaRo.Tests;

public sealed class SembleStandIn : IDisposable
{
    public const string Address = "127.0.0.1:7443";
    /// <summary>
    /// The program gets the port and the quoted certificate path as arguments, so Address must name
    /// the same port.
    /// </summary>
    readonly StandIn standIn = new("SembleGraphQL", "7443", "\"" + TestEnvironment.Certificate() + "\"");
    public void Dispose() => standIn.Dispose();
}

[CollectionDefinition("Semble API", DisableParallelization = true)]
public class SembleApi { }

[Collection("Semble API")]
public class SembleManagerTests(SembleStandIn _) : IClassFixture<SembleStandIn>
{
    /// <summary>
    /// Patient ids the local program knows. Owen already has a PelsaRo record, and Lucy starts
    /// without one.
    /// </summary>
    const string Owen = "64a1f0c2e4b0a1b2c3d4e5f6", Lucy = "64a1f0c2e4b0a1b2c3d4e5f7";

    internal static Manager NewManager(string token = "SEMBLE-TEST-TOKEN", string address = SembleStandIn.Address) =>
        new() { Audit = new Audit(), Settings = new Settings { ["APIKey"] = token, ["tbWebServerAddress"] = address } };

    [Fact]
    public void PatientMatchAndDemographics()
    {
        IManager manager = NewManager();
        var console = new StringWriter();
        var stdout = Console.Out;
        // Console output is captured so the test can check what the search wrote. The finally
        // block restores it even if the call throws.
        Console.SetOut(console);
        Result<List<Pt>> matched;
        try { matched = manager.GetMatchedPatient("Owen*Reid"); }
        finally { Console.SetOut(stdout); }
        Assert.True(matched.Success);
        // The response, which holds the patient's details, reaches the console only encrypted.
        Assert.DoesNotContain("Reid", console.ToString());
        Assert.Equal((Owen, "Owen", "Reid"), (matched.Data.Single().ClinicalSystemId, matched.Data.Single().FirstName, matched.Data.Single().LastName));
        // '*' matches every patient, returning Owen first and then Lucy.
        Assert.Equal([Owen, Lucy], manager.GetMatchedPatient("*").Data.Select(p => p.ClinicalSystemId));

        var patient = manager.GetCurrentDemographics(Lucy);
        Assert.True(patient.Success);
        Assert.Equal(("Mrs", "Lucy", "Grant", "Female", "lucy.grant@example.org"), (patient.Data.Title, patient.Data.FirstName, patient.Data.LastName, patient.Data.Sex, patient.Data.EmailAddress));
        Assert.Equal(new DateTime(1975, 4, 12), patient.Data.DateOfBirth);
    }

    [Fact]
    public void PreviousData_IsTheNewestPelsaRoRecord()
    {
        var previous = NewManager().GetPelsaRoClinData(Owen);
        Assert.True(previous.Success);
        Assert.Equal("Average 146/91 over 7 days\nTitrating Losartan 50mg\n05/Mar/2024 14:07", previous.Data);
    }

    [Fact]
    public void NewPatientThenFileSummary_AreFiledAsFreeTextRecords()
    {
        IManager manager = NewManager();
        Assert.False(manager.GetPelsaRoClinData(Lucy).Success);

        // Lucy's id is passed as both the NHS number and the clinical system id.
        Assert.True(manager.UpdateClinicalSystemNewPt(Lucy, Lucy).Success);
        Assert.StartsWith("Telehealth hypertension monitoring\nOptimiseBP App User\n", manager.GetPelsaRoClinData(Lucy).Data);

        // The manager reads record dates to the second (Json.NET turns them into DateTime first).
        Thread.Sleep(1100);
        // The text holds a newline and double quotes, which must survive filing and come back
        // unchanged, followed by the medication on its own line.
        var summary = new PelsaRoClinData { BPFullText = "Average 131/82 over 7 days\n\"home\" readings", CurrentTitratingMedication = "Losartan 25mg" };
        var filed = manager.UpdateClinicalSystemFileSummary(Lucy, Lucy, summary);
        Assert.True(filed.Success);
        Assert.Contains("createFreeTextRecord", filed.Data);
        Assert.StartsWith("Average 131/82 over 7 days\n\"home\" readings\nLosartan 25mg\n", manager.GetPelsaRoClinData(Lucy).Data);
    }

    [Fact]
    public void ErrorsAnswer_WrongTokenAndUnknownPatient()
    {
        IManager wrongToken = NewManager("WRONG");
        var patient = wrongToken.GetCurrentDemographics(Owen);
        Assert.False(patient.Success);
        Assert.False(wrongToken.UpdateClinicalSystemNewPt(Owen, Owen).Success);
        Assert.False(wrongToken.GetPelsaRoClinData(Owen).Success);
        var search = wrongToken.GetMatchedPatient("Owen*Reid");
        Assert.False(search.Success);
        Assert.Contains("Invalid token", search.ErrorMessage);

        // An id the program does not know fails too, even with the correct token.
        Assert.False(NewManager().GetCurrentDemographics("nobody").Success);
    }
}

[Collection("Semble API")]
public class SembleRefusedConnectionTests
{
    [Fact]
    public void RefusedConnection_Fails()
    {
        // Port 7449 is not the fixture's 7443, so both the read and the filing must fail rather
        // than throw.
        IManager manager = SembleManagerTests.NewManager(address: "127.0.0.1:7449");
        Assert.False(manager.GetCurrentDemographics("64a1f0c2e4b0a1b2c3d4e5f6").Success);
        Assert.False(manager.UpdateClinicalSystemFileSummary("x", "x", new PelsaRoClinData { BPFullText = "a" }).Success);
    }
}
