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

    static PelsaRo.Utilities.Classes.Result<string> FileSummary()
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
}
