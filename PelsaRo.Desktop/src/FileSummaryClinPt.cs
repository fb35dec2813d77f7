namespace PelsaRo.Desktop
{
    /// <summary>
    /// The patient open in the clinical system, as NotificationIcon.GetClinSysCurrentPt reads it.
    /// </summary>
    public class FileSummaryClinPt
    {
        public string ClinSysID { get; set; } = string.Empty;
        public string dateOfBirth { get; set; } = string.Empty;
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public string NHSNumber { get; set; } = string.Empty;
    }

    /// <summary>
    /// The answer of api/clinician/patient/searchpatient; each patient is read by name (nhsNumber,
    /// id, clinicalSystemId).
    /// </summary>
    public class FileSummaryCorePtJSON
    {
        public List<dynamic> patients { get; set; } = [];
    }
}
