/*
 * Drives PelsaRo.Test.Manager through IManager with empty settings. It lists four users, selects
 * PID 12346789, returns demographics for that PID and accepts a new-patient update with
 * PatientUpdateSuccess. It then reports NoPreviousPelsaRoData and refuses a research record.
 */
using PelsaRo.Interface;
using Xunit;

namespace PelsaRo.Tests;

public class TestManagerTests
{
    [Fact]
    public void TestManager_ThroughIManager()
    {
        IManager manager = new PelsaRo.Test.Manager { Settings = new Settings(), Audit = new PelsaRo.Utilities.Audit() };

        var users = manager.GetUsers("1");
        Assert.True(users.Success);
        Assert.Equal(4, users.Data.Count);

        var selection = manager.GetCurrentSelection();
        Assert.Equal("12346789", selection.Data);

        var patient = manager.GetCurrentDemographics(selection.Data);
        Assert.True(patient.Success);
        Assert.Equal(selection.Data, patient.Data.ClinicalSystemId);

        // The NHS number from the demographics is reused for the update, with 140 and 90 as the
        // other two arguments.
        var update = manager.UpdateClinicalSystemNewPt(patient.Data.NhsNumber, selection.Data, 140, 90);
        Assert.True(update.Success);
        Assert.Equal(PelsaRo.Utilities.Audit.Code.PatientUpdateSuccess, update.ResultCode);

        Assert.Equal(PelsaRo.Utilities.Audit.Code.NoPreviousPelsaRoData, manager.GetPelsaRoClinData(selection.Data).ResultCode);
        var research = manager.GetResearchRecord(selection.Data);
        Assert.False(research.Success);
        Assert.Equal("Research Analysis is not available for this clinical system.", research.ErrorMessage);
    }
}
