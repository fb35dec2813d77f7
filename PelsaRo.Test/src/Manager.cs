/*
 * Implements IManager with canned in-memory answers in place of a live clinical system, and no
 * method depends on another. Lookups for users, slot types, clinic types, the current selection
 * and demographics succeed with fixed data, some of it built from the test classes. Check-in,
 * call-in, patient matching, reminders and stored clinical data come back as failures, some with
 * an error message or audit code. Research records come from ManagerDefaults.
 */
using System.Runtime.InteropServices;
using PelsaRo.Interface;
using PelsaRo.Test.Classes;
using PelsaRo.Utilities;
using PelsaRo.Utilities.Classes;

namespace PelsaRo.Test
{
    public class Manager : IManager
    {
        static private List<Appointment> Appointments = new List<Appointment>();
        public Settings Settings { get; set; }
        public Audit Audit { get; set; }
        public Manager()
        {

        }
        public Result<Appointment> CheckIn(Person person, int from = -1, int to = 90)
        {
            return new Result<Appointment>
            {
                Success = false,
                ErrorMessage = "Not Implemented",
            };
        }

        public Result<Appointment> CallIn(string appointmentID)
        {
            Result<Appointment> result = new Result<Appointment>();
            result.Success = false;
            result.ErrorMessage = "Not Implemented";
            return result;
        }
        /// <summary>
        /// Fails with null Data and no ErrorMessage, so callers have no text to show.
        /// </summary>
        public Result<Appointment> Waiting(Appointment appt)
        {
            Result<Appointment> result = new Result<Appointment>();
            result.Success = false;
            result.Data = null;
            return result;
        }
        public Result<List<Pt>> GetMatchedPatient(string MatchTerm)
        {
            return new Result<List<Pt>>
            {
                Success = false,
                ErrorMessage = "Not implemented.",
            };
        }

        /// <summary>
        /// Whatever status list is passed, including null, the result is a failure with null Data.
        /// </summary>
        public Result<List<Appointment>> BookedAppointments(List<AppointmentStatus> status)
        {
            Result<List<Appointment>> result = new Result<List<Appointment>>();
            result.Success = false;
            result.Data = null;
            return result;
        }
        /// <summary>
        /// Data holds a new sample Site even though Success is false, so a caller that checks
        /// Success first will not read it.
        /// </summary>
        public Result<ISite> GetSiteDetails()
        {
            Result<ISite> TestSite = new Result<ISite>();
            TestSite.Data = new Site();
            TestSite.Success = false;
            return TestSite;
        }

        /// <summary>
        /// Gives an empty, non-null list with Success false, whatever PID holds.
        /// </summary>
        public Result<List<SiteListClass>> GetSiteList(string PID)
        {
            Result<List<SiteListClass>> TestSites = new Result<List<SiteListClass>>();
            TestSites.Data = new List<SiteListClass>();
            TestSites.Success = false;
            return TestSites;
        }

        /// <summary>
        /// Builds the four GP users anew on each call, so every caller gets its own list. The last
        /// two arguments become PersonRefID "1" to "4" and PersonGUID. Entries one, two and four
        /// each leave some of username, gender or national ID empty.
        /// </summary>
        public Result<List<GP>> GetUsers(string PID)
        {
            List<GP> Gps = new List<GP>()
            {
                new Test_GPUser("Dr", "Alex Sample", "asample0201", "", "GP Senior Partner", "1000001", "1", "{50F97DC9-FB04-4866-9D10-260DB6EC192A}"),
                new Test_GPUser("Dr", "J Doe", "", "", "GP Senior Partner", "1000002", "2", "{50F97DC9-FB04-4866-9D10-260DB6EC1922}"),
                new Test_GPUser("Dr", "Jane Example", "drjane0101", "F", "GP Sole Practitioner", "1000003", "3", "{50F97DC9-FB04-4866-9D10-260DB6EC1923}"),
                new Test_GPUser("Dr", "John Specimen", "drjohns0101", "", "GP Partner", "", "4", "{50F97DC9-FB04-4866-9D10-260DB6EC1924}")
            };
            return new Result<List<GP>>
            {
                Data = Gps,
                Success = true,
            };
        }

        /// <summary>
        /// Five slot type names in fixed order, with a new list built for each call.
        /// </summary>
        public Result<List<string>> GetSlotTypes()
        {
            List<string> SlotTypes = new List<string>() { "Blocked",
              "Embargo",
              "Slot",
              "Telephone Appointment Slot",
              "Video Consultation Slot"};
            return new Result<List<string>>
            {
                Data = SlotTypes,
                Success = true,
            };
        }

        /// <summary>
        /// Six clinic type names in alphabetical order, built anew for each call.
        /// </summary>
        public Result<List<string>> GetClinicTypes()
        {
            List<string> ClinicTypes = new List<string>() {
                "Ante Natal Clinic",
                "Asthma Clinic",
                "Diabetes Clinic",
                "Nurse Clinic",
                "Session",
                "Smear Clinic" };
            return new Result<List<string>>
            {
                Data = ClinicTypes,
                Success = true,
            };
        }

        /// <summary>
        /// Always succeeds with the same value as PtUser's ClinicalSystemId, whatever
        /// PID_BrowserExt holds.
        /// </summary>
        public Result<string> GetCurrentSelection(string PID_BrowserExt = null)
        {
            return new Result<string>
            {
                Success = true,
                Data = "12346789"
            };
        }
        /// <summary>
        /// Reports success with the PatientUpdateSuccess code and null Data. The NHS, PID, target
        /// and leaveRecordOpen values do not change the reply.
        /// </summary>
        public Result<string> UpdateClinicalSystemNewPt(string NHS, string PID,
                                                        int targetSystolic = 0, int targetDiastolic = 0,
                                                        bool leaveRecordOpen = false)
        {
            return new Result<string>
            {
                Success = true,
                Data = null,
                ResultCode = Audit.Code.PatientUpdateSuccess
            };
        }
        /// <summary>
        /// With [Optional], callers may omit CallType, which then gets the default int value 0. The
        /// success reply is the same either way.
        /// </summary>
        public Result<string> UpdateClinicalSystemFileSummary(string NHS, string PID, PelsaRoClinData PelsaRoClinData,
                                                              [Optional] int CallType)
        {
            return new Result<string>
            {
                Success = true,
                Data = null,
                ResultCode = Audit.Code.PatientUpdateSuccess
            };
        }
        /// <summary>
        /// A failure with null Data and no ErrorMessage.
        /// </summary>
        public Result<string> GetCurrentReminders(string NHS)
        {
            return new Result<string>
            {
                Success = false,
                Data = null
            };
        }

        /// <summary>
        /// Returns a new PtUser on every call, so callers never share one patient object.
        /// </summary>
        public Result<Pt> GetCurrentDemographics(string PID)
        {
            return new Result<Pt>
            {
                Success = true,
                Data = new PtUser()
            };
        }

        /// <summary>
        /// Gives the same fixed sample patient as GetCurrentDemographics, including its
        /// EmailAddress.
        /// </summary>
        public Result<Pt> GetCurrentDemographicsEmail(string PID)
        {
            return new Result<Pt>
            {
                Success = true,
                Data = new PtUser()
            };

        }

        /// <summary>
        /// Fails with the NoPreviousPelsaRoData code, the outcome used when no earlier PelsaRo data
        /// is stored, rather than a generic error.
        /// </summary>
        public Result<string> GetPelsaRoClinData(string PID)
        {
            return new Result<string>
            {
                Success = false,
                ErrorMessage = "No previous PelsaRo Data stored.",
                ResultCode = Audit.Code.NoPreviousPelsaRoData
            };
        }

        /// <summary>
        /// Passes patientId through to the shared ManagerDefaults implementation and returns its
        /// result.
        /// </summary>
        public Result<string> GetResearchRecord(string patientId) => ManagerDefaults.GetResearchRecord(patientId);

        /// <summary>
        /// Fails with an error message whatever PID holds.
        /// </summary>
        public Result<string> GetRxClinData(string PID)
        {
            return new Result<string>
            {
                Success = false,
                ErrorMessage = "Not implemented."
            };
        }

        /// <summary>
        /// Always reports the clinical system as live.
        /// </summary>
        public Result<Boolean> ClinicalLive()
        {
            return new Result<Boolean>
            {
                Success = true,
                Data = true,
            };
        }
        /// <summary>
        /// Returns at once without clearing any state.
        /// </summary>
        public void ClearAppointmentCache()
        {
        }

    }
}
