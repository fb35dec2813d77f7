using System.Net;
using PelsaRo.Cliniko;
using PelsaRo.Interface;
using PelsaRo.Utilities;
using PelsaRo.Utilities.Classes;
using Xunit;

namespace PelsaRo.Tests;

/// <summary>
/// xUnit makes one of these for the test class and disposes it after the last test, which disposes
/// the StandIn built with "ClinikoApi" and port "7480".
/// </summary>
public sealed class ClinikoStandIn : IDisposable
{
    readonly StandIn standIn = new("ClinikoApi", "7480");
    public void Dispose() => standIn.Dispose();
}

/// <summary>
/// DisableParallelization keeps this collection from running alongside other collections.
/// </summary>
[CollectionDefinition("Cliniko API", DisableParallelization = true)]
public class ClinikoApi { }

[Collection("Cliniko API")]
public class ClinikoManagerTests(ClinikoStandIn _) : IClassFixture<ClinikoStandIn>
{
    static Manager NewManager(string key = "CLINIKO-TEST-KEY-uk1", string address = "http://127.0.0.1:7480") =>
        new() { Audit = new Audit(), Settings = new Settings { ["APIKey"] = key, ["tbWebServerAddress"] = address } };

    [Fact]
    public void SiteDetailsSiteListAndUsers()
    {
        IManager manager = NewManager();
        var site = manager.GetSiteDetails();
        Assert.True(site.Success);
        Assert.Equal(("Harbour Physio Clinic", "1101", "01632 960555"), (site.Data.Name, site.Data.ODS, site.Data.Phone));

        Assert.Equal(["Harbour Physio Clinic", "Harbour Physio North"], manager.GetSiteList("").Data.Select(s => s.LocationName));

        var users = manager.GetUsers("");
        Assert.Equal(["Dr Sam Ford|GP", "Amy Cho|Nurse"], users.Data.Select(u => u.FullName + "|" + u.Role));
        Assert.Equal("2201", users.Data[0].PersonRefID);
    }

    [Fact]
    public void PatientMatchAndDemographics()
    {
        IManager manager = NewManager();
        var matched = manager.GetMatchedPatient("marg*hugh");
        Assert.True(matched.Success);
        Assert.Equal(("3301", "Peggy", "Hughes"), (matched.Data.Single().ClinicalSystemId, matched.Data.Single().FirstName, matched.Data.Single().LastName));
        Assert.Equal("3302", manager.GetMatchedPatient("*Patel").Data.Single().NhsNumber);

        var none = manager.GetMatchedPatient("Zed*Nobody");
        Assert.False(none.Success);
        Assert.Equal("No matching Cliniko patients found.", none.ErrorMessage);

        var patient = manager.GetCurrentDemographics("3302");
        Assert.Equal(("Dev", "Male", "dev@example.org", new DateTime(1980, 8, 8)), (patient.Data.FirstName, patient.Data.Sex, patient.Data.EmailAddress, patient.Data.DateOfBirth));
        Assert.Equal("+447700900111", manager.GetCurrentDemographicsEmail("3301").Data.Mobile);
        Assert.Equal("3301", manager.GetCurrentSelection("3301").Data);
        Assert.False(manager.GetCurrentSelection().Success);
    }

    [Fact]
    public void NewPatientFileSummaryAndPreviousData()
    {
        IManager manager = NewManager();
        Assert.Equal("SolneTo summary\nAverage 139/84 over 7 days\nIndapamide 2.5mg\n02/Apr/2024 08:30", manager.GetPelsaRoClinData("3301").Data);
        // Patient 3302 has no filed data at first, so the registration below is the first thing
        // that gives it any.
        Assert.Equal("No previous PelsaRo Data.", manager.GetPelsaRoClinData("3302").ErrorMessage);

        // Each filing is checked by reading the data back, so each read depends on the filing just
        // before it.
        Assert.True(manager.UpdateClinicalSystemNewPt("", "3302").Success);
        Assert.StartsWith("SolneTo registration\nSolneTo App User\n", manager.GetPelsaRoClinData("3302").Data);

        var filed = manager.UpdateClinicalSystemFileSummary("", "3302", new PelsaRoClinData { BPFullText = "Average 128/80 over 7 days", CurrentTitratingMedication = "Amlodipine 10mg" });
        Assert.True(filed.Success);
        Assert.Contains("\"title\":\"SolneTo summary\"", filed.Data);
        Assert.StartsWith("SolneTo summary\nAverage 128/80 over 7 days\nAmlodipine 10mg\n", manager.GetPelsaRoClinData("3302").Data);
    }

    [Fact]
    public void WrongKeyNotFoundAndNonJsonAnswers()
    {
        var refused = NewManager("WRONG-KEY").GetSiteDetails();
        Assert.False(refused.Success);
        Assert.StartsWith("Cliniko API call failed with status code: Unauthorized", refused.ErrorMessage);

        // An unknown patient id surfaces as the HTTP status text in the error message, and filing
        // a new patient for that id fails.
        Assert.StartsWith("Cliniko API call failed with status code: NotFound", NewManager().GetCurrentDemographics("9999").ErrorMessage);
        Assert.False(NewManager().UpdateClinicalSystemNewPt("", "9999").Success);
        // An empty key gives this fixed message rather than a status code.
        Assert.Equal("No Cliniko API key configured.", NewManager("").GetUsers("").ErrorMessage);

        // The listener answers exactly one request with an HTML page, to check that a body that is
        // not JSON gives DEFAULT_ERROR. answer.Wait() blocks until that request has been served,
        // so it would hang if GetSiteList never called port 7481.
        using var html = new HttpListener();
        html.Prefixes.Add("http://127.0.0.1:7481/");
        html.Start();
        var answer = Task.Run(() =>
        {
            var context = html.GetContext();
            var page = System.Text.Encoding.UTF8.GetBytes("<html>maintenance</html>");
            context.Response.OutputStream.Write(page, 0, page.Length);
            context.Response.Close();
        });
        var notJson = NewManager(address: "http://127.0.0.1:7481").GetSiteList("");
        answer.Wait();
        Assert.False(notJson.Success);
        Assert.Equal(PelsaRo.Utilities.Audit.Code.DEFAULT_ERROR, notJson.ResultCode);
    }
}
