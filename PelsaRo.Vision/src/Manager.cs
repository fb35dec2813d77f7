/*
 * Implements IManager with methods that, except GetResearchRecord, ignore their arguments and
 * return preset Result objects. Most report Success false with null Data, while the demographics
 * lookups and ClinicalLive report success. No method reads Settings or Audit or keeps state
 * between calls, so calls may come in any order.
 */
using PelsaRo.Interface;
using PelsaRo.Utilities;
using PelsaRo.Utilities.Classes;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PelsaRo.Vision
{
    public class Manager : IManager
    {
        #region IManager Implementation
        public Settings Settings { get; set; }
        public Audit Audit { get; set; }

        /// <summary>
        /// from and to default to -1 and 90 but are not read; any person gives Success false and a
        /// null Appointment.
        /// </summary>
        public Result<Appointment> CheckIn(Person person, int from = -1, int to = 90)
        {
            return new Result<Appointment>() { Data = null, Success = false };
        }
        public Result<Appointment> CallIn(string appointmentID)
        {
            return new Result<Appointment>() { Data = null, Success = false };
        }
        /// <summary>
        /// Unlike most members here it sets ErrorMessage, so a caller that shows the message gets
        /// "Not implemented."; Data is left unset.
        /// </summary>
        public Result<List<Pt>> GetMatchedPatient(string MatchTerm)
        {
            return new Result<List<Pt>>() { Success = false, ErrorMessage = "Not implemented." };
        }
        public Result<Appointment> Waiting(Appointment appt)
        {
            return new Result<Appointment>() { Data = null, Success = false };
        }
        public Result<List<Appointment>> BookedAppointments(List<AppointmentStatus> status)
        {
            return new Result<List<Appointment>>() { Data = null, Success = false };
        }
        public Result<ISite> GetSiteDetails()
        {
            return new Result<ISite>() { Data = null, Success = false };
        }
        public Result<List<SiteListClass>> GetSiteList(string PID)
        {
            return new Result<List<SiteListClass>>() { Data = null, Success = false };
        }
        public Result<List<GP>> GetUsers(string PID)
        {
            return new Result<List<GP>>() { Data = null, Success = false };
        }
        public Result<List<string>> GetSlotTypes()
        {
            return new Result<List<string>>() { Data = null, Success = false };
        }
        public Result<List<string>> GetClinicTypes()
        {
            return new Result<List<string>>() { Data = null, Success = false };
        }
        public Result<string> GetCurrentSelection(string PID_BrowserExt = null)
        {
            return new Result<string>() { Data = null, Success = false };
        }
        /// <summary>
        /// CallType is marked Optional, so callers may omit it; the result is Success false either
        /// way.
        /// </summary>
        public Result<string> UpdateClinicalSystemFileSummary(string NHS, string PID, PelsaRoClinData PelsaRoClinData, [Optional] int CallType)
        {
            return new Result<string>() { Data = null, Success = false };
        }
        public Result<string> UpdateClinicalSystemNewPt(string NHS, string PID, int targetSystolic = 0, int targetDiastolic = 0, bool leaveRecordOpen = false)
        {
            return new Result<string>() { Data = null, Success = false };
        }
        public Result<string> GetCurrentReminders(string NHS)
        {
            return new Result<string>()
            {
                Success = false,
                Data = null
            };
        }
        /// <summary>
        /// Reports Success true with null Data, so a caller that checks only Success must still
        /// handle a null Pt before using it.
        /// </summary>
        public Result<Pt> GetCurrentDemographics(string PID)
        {
            return new Result<Pt>() { Data = null, Success = true };
        }

        /// <summary>
        /// Same outcome as GetCurrentDemographics: success with no Pt.
        /// </summary>
        public Result<Pt> GetCurrentDemographicsEmail(string PID)
        {
            return new Result<Pt>() { Data = null, Success = true };
        }
        public Result<string> GetPelsaRoClinData(string PID)
        {
            return new Result<string>()
            {
                Success = false,
                Data = null
            };
        }
        /// <summary>
        /// The only member that passes its argument on; the outcome is whatever
        /// ManagerDefaults.GetResearchRecord returns for patientId.
        /// </summary>
        public Result<string> GetResearchRecord(string patientId) => ManagerDefaults.GetResearchRecord(patientId);

        public Result<string> GetRxClinData(string PID)
        {
            return new Result<string>()
            {
                Success = false,
                Data = null,
                ErrorMessage = "Not implemented."
            };
        }
        /// <summary>
        /// Reports the clinical system as live with Success true and Data true, without any check.
        /// </summary>
        public Result<bool> ClinicalLive()
        {
            return new Result<bool>() { Success = true, Data = true };
        }
        /// <summary>
        /// Has no body, since this class holds no appointment cache to clear.
        /// </summary>
        public void ClearAppointmentCache()
        {
        }
        #endregion
    }
}
