using PelsaRo.Utilities.Classes;
using PelsaRo.Utilities;

namespace PelsaRo.Interface;

/// <summary>
/// Contract each clinical record system implements so the tool can read sites, users, patients and
/// data and write summaries back. Every call returns a Result rather than throwing.
/// </summary>
public interface IManager
{
    /// <summary>
    /// Watcher for this specific Settings implementation
    /// </summary>
    public Settings Settings { get; set; }

    /// <summary>
    /// Get info about the current site
    /// </summary>
    Result<ISite> GetSiteDetails();

    /// <summary>
    /// Get the list of sites
    /// </summary>
    Result<List<SiteListClass>> GetSiteList(string PID);

    /// <summary>
    /// Called to get the current user, as they may have changed
    /// </summary>
    Result<List<GP>> GetUsers(string PID);

    /// <summary>
    /// Get the current selection, but only the fields mentioned in PatientFields
    /// </summary>
    Result<string> GetCurrentSelection(string? PID_BrowserExt = null);

    /// <summary>
    /// Trys to find the patient.  "","\t" & "	" are clues to know what to match.
    /// Fields are NHSNo,FName,MName,SName,Sex,DOB
    /// NHSNo=(priorty)
    /// FName =
    /// MName =
    /// SName = (priority)
    /// Sex =
    /// DOB =  (priority)
    /// </summary>
    Result<List<Pt>> GetMatchedPatient(string MatchTerm);

    /// <summary>
    /// Called when a new patient is loaded.  
    /// </summary>
    Result<string> UpdateClinicalSystemNewPt(string NHS, string PID, int targetSystolic = 0, int targetDiastolic = 0, bool leaveRecordOpen = false);
    /// <summary>
    /// Called when we open a patient on the Crisis screen
    /// </summary>
    /// <param name="CallType">0=Default, 1=Only summary in result, full result set to clinical system, 2=Only summary in result and summary to clinical system</param>
    Result<string> UpdateClinicalSystemFileSummary(string NHS, string PID, PelsaRoClinData PelsaRoClinData, int CallType = 0);

    /// <summary>
    /// Get the current patient based on a known ID
    /// </summary>
    /// <returns>A patient</returns>
    public Result<Pt> GetCurrentDemographics(string PID);

    /// <summary>
    /// Same shape as GetCurrentDemographics but a separate call, so an implementation can fetch the
    /// email address by its own route.
    /// </summary>
    public Result<Pt> GetCurrentDemographicsEmail(string PID);

    /// <summary>
    /// Audit Instance
    /// </summary>
    Audit Audit { get; set; }

    /// <summary>
    /// Get the current OBPCore info
    /// </summary>
    Result<string> GetPelsaRoClinData(string PID);

    /// <summary>
    /// Returns prescribing data for the patient as a string; the format is left to the
    /// implementation.
    /// </summary>
    Result<string> GetRxClinData(string PID);

    /// <summary>
    /// Systems without research analysis answer with ManagerDefaults.GetResearchRecord, which
    /// always fails with a fixed message; callers must check Success.
    /// </summary>
    public Result<string> GetResearchRecord(string patientId);
}

/// <summary>
/// The default answer of IManager.GetResearchRecord: net48 has no default interface members, so
/// the systems without research analysis return this.
/// </summary>
public static class ManagerDefaults
{
    public static Result<string> GetResearchRecord(string patientId) => new Result<string>
    {
        Success = false,
        ErrorMessage = "Research Analysis is not available for this clinical system."
    };
}
