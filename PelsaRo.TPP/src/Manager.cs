/*
 * Adapts the TPP SystmOne interface to the IManager contract. Most public methods make one
 * TPPInterface call, check the XML reply through IsSuccess, and turn it into a Result that carries
 * data, an error message and an AuditConstCodes value. Search, demographics, practice data,
 * reminders and record reads return the XML as is or shaped into Pt, Site, GP or string values,
 * while GetPelsaRoClinData and GetRxClinData mine the record's clinical events for tagged
 * narrative and current blood pressure medicines. The two record writes retry once in an alternate
 * record-open mode when the error text looks like an open or locked record, and report that case
 * through sentinel markers in Result.Data. A static appointment dictionary keyed by ID and private
 * helpers parse, rank and compare appointment XML.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using PelsaRo.Interface;
using PelsaRo.TPP.Classes;
using PelsaRo.Utilities;
using PelsaRo.Utilities.Classes;
using PelsaRo.Utilities.Security;
using System.Xml.Linq;
using static PelsaRo.Utilities.Audit;

namespace PelsaRo.TPP
{
    /// <summary>
    /// The TPP SystemOne manager - solely responsible for TPP interaction as a clinical system manager
    /// </summary>
    public class Manager : IManager
    {
        /// <summary>
        /// Sentinel placed in Result.Data when a write succeeds only on the retry path. Callers can
        /// tell it from a plain success, whose Data holds the reply XML.
        /// </summary>
        public const string OpenRecordRetrySuccessMarker = "TPP_OPEN_RECORD_RETRY_SUCCEEDED";
        /// <summary>
        /// Sentinel placed in Result.Data of a failed file-summary write when the reply's
        /// Response/OutcomeUnknown element reads exactly "true". Any other value, including "True",
        /// leaves Data null.
        /// </summary>
        public const string UnknownFilingOutcomeMarker = "TPP_FILING_OUTCOME_UNKNOWN";
        /// <summary>
        /// Returned in ErrorMessage alongside Success = true after a file-summary retry succeeds,
        /// so a successful result can still carry text for the user.
        /// </summary>
        public const string OpenRecordRetrySuccessMessage = "Updated open SystmOne record. Please check and save it before closing.";
        /// <summary>
        /// The counterpart that UpdateClinicalSystemNewPt returns in ErrorMessage after its own
        /// retry succeeds.
        /// </summary>
        public const string OpenRecordNewPatientRetrySuccessMessage = "Updated open SystmOne record. Please check and save it before closing.";

        /// <summary>
        /// Reference to the TPP interface
        /// </summary>
        private readonly TPPInterface tpp;

        /// <summary>
        /// The field is static, so every Manager instance shares one dictionary keyed by
        /// appointment ID. GetApptByID reads it and returns null for an ID that is not a key.
        /// </summary>
        private static Dictionary<string, Appointment> GlobalAppts = [];

        /// <summary>
        /// Create a new Manager and pass the reference to the TPP interface to the constructor
        /// </summary>
        public Manager()
        {
            // The interface is given this manager, so each Manager owns its own TPPInterface
            // rather than sharing one.
            tpp = new TPPInterface(this);
        }

        /// <summary>
        /// ClinicalLive checks these settings for an "APIKey" entry before contacting TPP.
        /// </summary>
        public Settings Settings { get; set; }
        /// <summary>
        /// Most auditing methods call Audit.Add with no null check, so Audit must be assigned
        /// before they run. Only OpenPatientRecord uses Audit?.Add and tolerates a null Audit.
        /// </summary>
        public Audit? Audit { get; set; }

        /// <summary>
        /// Retrieve the matched patient via TPP search
        /// </summary>
        /// <param name="MatchTerm"></param>
        /// <returns>Result&lt;List&lt;Pt&gt;&gt;</returns>
        public Result<List<Pt>> GetMatchedPatient(string MatchTerm)
        {
            // Split the argument into F + S
            string[] SearchData = MatchTerm.Split('*');
            // The first two '*' segments become the first two search arguments, and the remaining
            // four are passed empty. For "A*B*C" the call gets "A" and "B"; "C" is ignored because
            // only indices 0 and 1 are read.
            XElement searchResult = tpp.Search(SearchData[0], SearchData[1], "", "", "", "");
            // IsSuccess is recomputed from the same XML for each message below. It only reads the
            // reply, so every call gives the same answer.
            if (this.IsSuccess(searchResult).Success == false)
            {
                // The audit entry holds the search terms as typed. The log line beneath wraps the
                // same terms in Crypto.EncryptGlobal before writing them.
                Audit.Add(AuditConstCodes.ClinReqHandlerPtSearchError, "Failure:Search(" + SearchData[0] + " " + SearchData[1] + ")");
                Log.Write(LogLevel.Information, AuditConstCodes.ClinReqHandlerPtSearchError + "Failure:Search(" + Crypto.EncryptGlobal(SearchData[0] + " " + SearchData[1]) + ")");
                Log.Write(LogLevel.Information, "Error = " + JsonConvert.SerializeObject(IsSuccess(searchResult).ErrorMessage));
                return new Result<List<Pt>>
                {
                    Success = false,
                    ErrorMessage = IsSuccess(searchResult).ErrorMessage,
                    ResultCode = AuditConstCodes.ClinReqHandlerPtSearchNothingReturned
                };
            }
            else
            {
                // Reaching here means IsSuccess found a Response with text, so Element("Response")
                // is present. A reply with no Result children is still a failure, reported under
                // the client-failure code rather than the nothing-returned code.
                if (searchResult.Element("Response").Elements("Result").Count() == 0)
                {
                    Audit.Add(AuditConstCodes.ClinReqHandlerPtSearchClientFailure, "Failure:Search(" + SearchData[0] + " " + SearchData[1]);
                    Log.Write(LogLevel.Information, AuditConstCodes.ClinReqHandlerPtSearchError + "Failure:Search(" + Crypto.EncryptGlobal(SearchData[0] + " " + SearchData[1]) + ")");
                    Log.Write(LogLevel.Information, "Error = " + JsonConvert.SerializeObject(IsSuccess(searchResult).ErrorMessage));
                    return new Result<List<Pt>>
                    {
                        Success = false,
                        ErrorMessage = IsSuccess(searchResult).ErrorMessage,
                        ResultCode = AuditConstCodes.ClinReqHandlerPtSearchClientFailure
                    };
                }

                List<Pt> PtList = [];
                // Every Response element is walked, not only the first. Each Result under it
                // becomes one PtUserSearch, so the list keeps reply order.
                foreach (XElement elem in searchResult.Elements("Response"))
                {
                    foreach (XElement patientXML in elem?.Elements("Result"))
                    {
                        PtList.Add(new PtUserSearch(patientXML));
                    }
                }

                // The raw reply XML and the search terms are logged only while ClinDebug is on,
                // and both are encrypted before writing.
                if (XMLFactory.ClinDebug)
                {
                    Log.Write(LogLevel.Information, "TPP Search Patient XML = " + Crypto.EncryptGlobal(searchResult.ToString()));
                    Log.Write(LogLevel.Information, "Search = " + Crypto.EncryptGlobal(SearchData[0] + " " + SearchData[1]));
                }

                // On success the audit entry again holds the plain terms, and the result code is
                // the generic Interface code rather than a search-specific one.
                Audit.Add(AuditConstCodes.ClinReqHandlerSearchPatientSuccess, "Success:Search(" + SearchData[0] + " " + SearchData[1]);
                return new Result<List<Pt>>
                {
                    Success = true,
                    Data = PtList,
                    ResultCode = AuditConstCodes.Interface
                };
            }
        }

        /// <summary>
        /// Get details of the current practice
        /// </summary>
        /// <returns></returns>
        public Result<ISite> GetSiteDetails()
        {
            XElement practiceData = tpp.GetPracticeData();

            if (IsSuccess(practiceData).Success == false)
            {
                // All four practice-data readers report a failed GetPracticeData with this same
                // code and IsSuccess's message.
                return new Result<ISite>
                {
                    Success = false,
                    ErrorMessage = this.IsSuccess(practiceData).ErrorMessage,
                    ResultCode = AuditConstCodes.ClinReqHandlerPracticeDetailsNothingReturned
                };
            }
            else
            {
                // The null-conditional chain passes null to the Site constructor when the Response
                // has no Site child, instead of failing at this point.
                Site site = new(practiceData?.Element("Response")?.Element("Site"));
                return new Result<ISite>()
                {
                    Data = site,
                    Success = true,
                    ResultCode = AuditConstCodes.Interface
                };
            }
        }

        /// <summary>
        /// Get list of sites this practice/user is associated with
        /// </summary>
        /// <param name="PID"></param>
        /// <returns></returns>
        public Result<List<SiteListClass>> GetSiteList(string PID)
        {
            // Site lists are not available for TPP - return an empty list and failure
            List<SiteListClass> Sites = [];

            // Data is an empty list rather than null, so a caller that enumerates Data without
            // checking Success sees zero sites. PID is not read.
            return new Result<List<SiteListClass>>
            {
                Data = Sites,
                Success = false,
                ErrorMessage = "Not implemented"
            };
        }


        /// <summary>
        /// Get list of users/sites this practice/user is associated with
        /// </summary>
        /// <param name="PID"></param>
        /// <returns></returns>
        public Result<List<GP>> GetUsers(string PID)
        {
            // The manager keeps no copy of the practice data, so this method, GetSiteDetails,
            // GetSlotTypes and GetClinicTypes each call GetPracticeData themselves. PID is not
            // read.
            XElement practiceData = tpp.GetPracticeData();

            if (IsSuccess(practiceData).Success == false)
            {
                return new Result<List<GP>>
                {
                    Success = false,
                    ErrorMessage = this.IsSuccess(practiceData).ErrorMessage,
                    ResultCode = AuditConstCodes.ClinReqHandlerPracticeDetailsNothingReturned
                };
            }
            else
            {
                XElement response = practiceData?.Element("Response");
                List<GP> users = [];

                // Each User child of Response becomes one TPP_GPUser. A Response with no User
                // elements yields an empty list with Success = true.
                foreach (XElement elem in response.Elements("User"))
                {
                    users.Add(new TPP_GPUser(elem));
                }

                return new Result<List<GP>>()
                {
                    Success = true,
                    Data = users,
                    ResultCode = AuditConstCodes.Interface
                };
            }
        }

        /// <summary>
        /// Get a list of valid slot types
        /// </summary>
        public Result<List<string>> GetSlotTypes()
        {
            XElement practiceData = tpp.GetPracticeData();

            if (IsSuccess(practiceData).Success == false)
            {
                return new Result<List<string>>
                {
                    Success = false,
                    ErrorMessage = this.IsSuccess(practiceData).ErrorMessage,
                    ResultCode = AuditConstCodes.ClinReqHandlerPracticeDetailsNothingReturned
                };
            }
            else
            {
                XElement? response = practiceData?.Element("Response");
                List<string> slots = [];

                // Slot types are the text of each SlotType child of Response, in document order.
                // When none are present the result is an empty list that still reports success.
                foreach (XElement? elem in response.Elements("SlotType"))
                {
                    slots.Add(elem?.Value);
                }

                return new Result<List<string>>()
                {
                    Success = true,
                    Data = slots,
                    ResultCode = AuditConstCodes.Interface
                };
            }
        }

        /// <summary>
        /// Get a list of valid clinic types
        /// </summary>
        public Result<List<string>> GetClinicTypes()
        {
            XElement practiceData = tpp.GetPracticeData();

            if (IsSuccess(practiceData).Success == false)
            {
                return new Result<List<string>>
                {
                    Success = false,
                    ErrorMessage = this.IsSuccess(practiceData).ErrorMessage,
                    ResultCode = AuditConstCodes.ClinReqHandlerPracticeDetailsNothingReturned
                };
            }
            else
            {
                XElement response = practiceData?.Element("Response");
                List<string> clinic = [];

                // Works like the slot-type reader, over ClinicType children. Duplicate entries in
                // the reply stay duplicates in the list.
                foreach (XElement elem in response.Elements("ClinicType"))
                {
                    clinic.Add(elem?.Value);
                }

                return new Result<List<string>>()
                {
                    Success = true,
                    Data = clinic,
                    ResultCode = AuditConstCodes.Interface
                };
            }
        }

        /// <summary>
        /// Get the current patient selection
        /// </summary>
        /// <param name="PID_BrowserExt"></param>
        /// <returns></returns>
        public Result<string> GetCurrentSelection(string PID_BrowserExt = null)
        {
            // PID_BrowserExt is not read; the selection comes from TPP alone.
            XElement currentSelection = tpp.GetCurrentSelection();
            if (!IsSuccess(currentSelection).Success)
            {
                Audit.Add(AuditConstCodes.ClinReqHandlerGetCurrentPtErrorCode, "Failure:TPP.Interop.PatientAPI.GetCurrentSelection - " + IsSuccess(currentSelection).ErrorMessage);
                return new Result<string>
                {
                    Success = false,
                    ErrorMessage = IsSuccess(currentSelection).ErrorMessage,
                    ResultCode = AuditConstCodes.ClinReqHandlerGetCurrentPtErrorCode
                };
            }
            else
            {
                // The NHS number is read from Response/Identity/NHSNumber. If any step is missing
                // the value is null, and the method takes the failure branch below.
                string currentPatientNHS = currentSelection?.Element("Response")?.Element("Identity")?.Element("NHSNumber")?.Value;
                if (!string.IsNullOrEmpty(currentPatientNHS))
                {
                    Audit.Add(AuditConstCodes.ClinReqHandlerGetCurrentPtSuccess, "Success:TPP.Interop.PatientAPI.GetCurrentSelection");
                    return new Result<string>
                    {
                        Success = true,
                        Data = currentPatientNHS,
                        ResultCode = AuditConstCodes.Interface
                    };
                }
                else
                {
                    // This failure sets no ResultCode, unlike the TPP-error failure above, so the
                    // two failures differ in result code as well as message.
                    Audit.Add(AuditConstCodes.ClinReqHandlerGetCurrentPtError, "Failure:TPP.Interop.PatientAPI.GetCurrentSelection - No NHS number returned");
                    return new Result<string>
                    {
                        Success = false,
                        ErrorMessage = "No NHS number returned."
                    };
                }
            }
        }

        /// <summary>
        /// Update the clinical system with the file summary
        /// </summary>
        /// <param name="NHS"></param>
        /// <param name="PID"></param>
        /// <param name="PelsaRoClinData"></param>
        /// <param name="CallType"></param>
        /// <returns></returns>
        public Result<string> UpdateClinicalSystemFileSummary(string NHS, string PID, PelsaRoClinData PelsaRoClinData, int CallType = 0)
        {
            // CallType is passed to CreateFileSummary unchanged. PID is not read.
            XElement response = tpp.CreateFileSummary(NHS, PelsaRoClinData, CallType);

            Result<bool> result = IsSuccess(response);

            if (!result.Success)
            {
                // The retry happens only for CallType 3, and only when the error text passes
                // IsRecordOpenError. The write is retried once with CallType 0; every other
                // failure goes straight to the generic error below.
                if (CallType == 3 && IsRecordOpenError(result.ErrorMessage))
                {
                    Audit.Add(AuditConstCodes.ClinReqHandlerWriteRecordError, "Retry:TPP.Interop.PatientAPI.UpdateRecordFileSummary LeaveRecordOpen - " + result.ErrorMessage);
                    // The retry's reply alone decides the outcome. The first reply's error
                    // survives only in the audit entry above.
                    XElement fallbackResponse = tpp.CreateFileSummary(NHS, PelsaRoClinData, 0);
                    Result<bool> fallbackResult = IsSuccess(fallbackResponse);
                    if (fallbackResult.Success)
                    {
                        Audit.Add(AuditConstCodes.ClinReqHandlerWriteRecordSuccess, "Success:TPP.Interop.PatientAPI.UpdateRecordFileSummary LeaveRecordOpen retry");
                        return new Result<string>
                        {
                            Success = true,
                            Data = OpenRecordRetrySuccessMarker,
                            ErrorMessage = OpenRecordRetrySuccessMessage,
                            ResultCode = AuditConstCodes.ClinReqHandlerWriteRecordSuccess
                        };
                    }

                    Audit.Add(AuditConstCodes.ClinReqHandlerWriteRecordError, "Failure:TPP.Interop.PatientAPI.UpdateRecordFileSummary LeaveRecordOpen retry - " + fallbackResult.ErrorMessage);
                    // The outcome-unknown check reads the retry's reply, not the first one. An
                    // OutcomeUnknown flag present only on the first attempt is therefore not
                    // reported.
                    return new Result<string>
                    {
                        Success = false,
                        ErrorMessage = fallbackResult.ErrorMessage,
                        Data = fallbackResponse?.Element("Response")?.Element("OutcomeUnknown")?.Value == "true" ? UnknownFilingOutcomeMarker : null,
                        ResultCode = AuditConstCodes.ClinReqHandlerWriteRecordError
                    };
                }

                Audit.Add(AuditConstCodes.ClinReqHandlerWriteRecordError, "Failure:TPP.Interop.PatientAPI.UpdateRecordFileSummary - " + result.ErrorMessage);
                // Without a retry, Data is UnknownFilingOutcomeMarker only when this reply's
                // Response/OutcomeUnknown is exactly "true". This lets callers tell an uncertain
                // filing from a plain failure.
                return new Result<string>
                {
                    Success = false,
                    ErrorMessage = result.ErrorMessage,
                    Data = response?.Element("Response")?.Element("OutcomeUnknown")?.Value == "true" ? UnknownFilingOutcomeMarker : null,
                    ResultCode = AuditConstCodes.ClinReqHandlerWriteRecordError
                };
            }
            else
            {
                Audit.Add(AuditConstCodes.ClinReqHandlerWriteRecordSuccess, "Success:TPP.Interop.PatientAPI.UpdateRecordFileSummary");
                // A plain success returns the full reply XML in Data. Callers compare Data against
                // OpenRecordRetrySuccessMarker to tell this case from a retry success.
                return new Result<string>
                {
                    Success = true,
                    Data = response.ToString(),
                    ResultCode = AuditConstCodes.ClinReqHandlerWriteRecordSuccess
                };
            }
        }

        /// <summary>
        /// Decides from the error text alone whether a write failed because the record is open
        /// elsewhere. The text is lower-cased and must contain "record" plus one of "open",
        /// "locked", "in use" or "being used". For example, "Patient record is locked" gives true,
        /// "Record not found" gives false, and "Cannot open session" gives false because it lacks
        /// "record". A null message is treated as empty and gives false.
        /// </summary>
        private static bool IsRecordOpenError(string error)
        {
            string text = (error ?? string.Empty).ToLowerInvariant();
            return text.Contains("record") && (text.Contains("open") || text.Contains("locked") || text.Contains("in use") || text.Contains("being used"));
        }



        /// <summary>
        /// Update the clinical system with a new patient that has been booked via SolneTo
        /// </summary>
        /// <param name="NHS"></param>
        /// <param name="PID"></param>
        /// <returns></returns>
        public Result<string> UpdateClinicalSystemNewPt(string NHS, string PID, int targetSystolic = 0, int targetDiastolic = 0, bool leaveRecordOpen = false)
        {
            // PID is not read; the patient is identified by NHS number only.
            XElement response = this.tpp.CreateNewPt(NHS, targetSystolic, targetDiastolic, leaveRecordOpen);

            Result<bool> result = IsSuccess(response);

            if (!result.Success)
            {
                // The retry runs the opposite way from the file-summary write. A first attempt
                // made without leaveRecordOpen that fails with a record-open error is repeated
                // once with leaveRecordOpen true. A first attempt already made with
                // leaveRecordOpen is not retried.
                if (!leaveRecordOpen && IsRecordOpenError(result.ErrorMessage))
                {
                    Audit.Add(AuditConstCodes.ClinReqHandlerWriteRecordError, "Retry:TPP.Interop.PatientAPI.UpdateRecordNewPt LeaveRecordOpen - " + result.ErrorMessage);
                    XElement fallbackResponse = tpp.CreateNewPt(NHS, targetSystolic, targetDiastolic, true);
                    Result<bool> fallbackResult = IsSuccess(fallbackResponse);
                    if (fallbackResult.Success)
                    {
                        Audit.Add(AuditConstCodes.ClinReqHandlerWriteRecordSuccess, "Success:TPP.Interop.PatientAPI.UpdateRecordNewPt LeaveRecordOpen retry");
                        return new Result<string>
                        {
                            Success = true,
                            Data = OpenRecordRetrySuccessMarker,
                            ErrorMessage = OpenRecordNewPatientRetrySuccessMessage,
                            ResultCode = AuditConstCodes.ClinReqHandlerWriteRecordSuccess
                        };
                    }

                    Audit.Add(AuditConstCodes.ClinReqHandlerWriteRecordError, "Failure:TPP.Interop.PatientAPI.UpdateRecordNewPt LeaveRecordOpen retry - " + fallbackResult.ErrorMessage);
                    // Unlike the file-summary path, a new-patient failure never sets
                    // UnknownFilingOutcomeMarker, and Data stays unset.
                    return new Result<string>
                    {
                        Success = false,
                        ErrorMessage = fallbackResult.ErrorMessage,
                        ResultCode = AuditConstCodes.ClinReqHandlerWriteRecordError
                    };
                }

                Audit.Add(AuditConstCodes.ClinReqHandlerWriteRecordError, "Failure:TPP.Interop.PatientAPI.UpdateRecordNewPt - " + result.ErrorMessage);
                return new Result<string>
                {
                    Success = false,
                    ErrorMessage = result.ErrorMessage,
                    ResultCode = AuditConstCodes.ClinReqHandlerWriteRecordError
                };
            }
            else
            {
                Audit.Add(AuditConstCodes.ClinReqHandlerWriteRecordSuccess, "Success:TPP.Interop.PatientAPI.UpdateRecordNewPt");
                return new Result<string>
                {
                    Success = true,
                    Data = response.ToString(),
                    ResultCode = AuditConstCodes.ClinReqHandlerWriteRecordSuccess
                };
            }
        }

        /// <summary>
        /// Provide the current list of reminders for the patient directly into the booking engine
        /// </summary>
        /// <param name="NHS">The NHS number of the patient</param>
        /// <returns></returns>
        public Result<string> GetCurrentReminders(string NHS)
        {
            // No audit entry is written on either outcome. A success returns the reply XML as is.
            XElement response = tpp.GetCurrentReminders(NHS);

            if (IsSuccess(response).Success == false)
            {
                return new Result<string>
                {
                    Success = false,
                    ErrorMessage = this.IsSuccess(response).ErrorMessage,
                    ResultCode = AuditConstCodes.ClinReqHandlerGetCurrentReminderError
                };
            }
            else
            {
                return new Result<string>
                {
                    Success = true,
                    Data = response.ToString(),
                    ResultCode = AuditConstCodes.Interface
                };
            }
        }


        /// <summary>
        /// Provide the current demographics from the clinical system
        /// </summary>
        /// <param name="PID"></param>
        /// <returns></returns>
        public Result<Pt> GetCurrentDemographics(string PID)
        {
            // The PID argument is passed straight to the interface's GetCurrentDemographics.
            XElement thispt = tpp.GetCurrentDemographics(PID);
            if (IsSuccess(thispt).Success == false)
            {
                Audit.Add(AuditConstCodes.ClinReqHandlerGetPtinfoError, "Failure:TPP.Interop.PatientAPI.GetDemographicsError - " + IsSuccess(thispt).ErrorMessage);
                return new Result<Pt>
                {
                    Success = false,
                    ErrorMessage = this.IsSuccess(thispt).ErrorMessage,
                    ResultCode = AuditConstCodes.ClinReqHandlerGetPtinfoError
                };
            }
            else
            {
                // Sex codes are widened on the serialised text, which is then parsed again.
                // "<Sex>F</Sex>" becomes "<Sex>Female</Sex>" and "M" becomes "Male". Replace is
                // case-sensitive, so "f" or any other code is left unchanged.
                string XMLPatientDetails = thispt?.Element("Response").ToString();
                XMLPatientDetails = XMLPatientDetails.Replace("Sex>F</Sex", "Sex>Female</Sex");
                XMLPatientDetails = XMLPatientDetails.Replace("Sex>M</Sex", "Sex>Male</Sex");

                // PtUser is built from the rewritten Response element, not from the original
                // reply.
                PtUser user = new(XElement.Parse(XMLPatientDetails));

                Audit.Add(AuditConstCodes.ClinReqHandlerGetPtinfoSuccess, "Success:TPP.Interop.PatientAPI.GetDemographicsSuccess");

                return new Result<Pt>
                {
                    Success = true,
                    Data = user,
                    ResultCode = AuditConstCodes.ClinReqHandlerGetPtinfoSuccess
                };
            }
        }

        /// <summary>
        /// Provide the failback current demographics from the clinical system
        /// </summary>
        /// <param name="PID"></param>
        /// <returns></returns>
        public Result<Pt> GetCurrentDemographicsEmail(string PID)
        {
            // Uses the same retrieval and Sex rewriting as GetCurrentDemographics. It writes no
            // audit entries and reports the Interface code on success instead of the demographics
            // success code.
            XElement thispt = tpp.GetCurrentDemographics(PID);
            if (IsSuccess(thispt).Success == false)
            {
                return new Result<Pt>
                {
                    Success = false,
                    ErrorMessage = this.IsSuccess(thispt).ErrorMessage,
                    ResultCode = AuditConstCodes.ClinReqHandlerGetPtinfoError
                };
            }
            else
            {
                string XMLPatientDetails = thispt?.Element("Response").ToString();
                XMLPatientDetails = XMLPatientDetails.Replace("Sex>F</Sex", "Sex>Female</Sex");
                XMLPatientDetails = XMLPatientDetails.Replace("Sex>M</Sex", "Sex>Male</Sex");

                PtUser user = new(XElement.Parse(XMLPatientDetails));

                return new Result<Pt>
                {
                    Success = true,
                    Data = user,
                    ResultCode = AuditConstCodes.Interface
                };
            }
        }

        /// <summary>
        /// Search for previous PelsaRo Clinical data to populate the screen - this calls the GetRecord command
        /// </summary>
        /// <param name="PID"></param>
        /// <returns></returns>
        public Result<string> GetPelsaRoClinData(string PID)
        {
            // An event qualifies as PelsaRo data when the first Line of its Narrative contains
            // this text anywhere.
            const string PelsaRoTag = "**PelsaRo**";

            // The second argument is false here, whereas OpenPatientRecord passes true with its
            // leave-open comment.
            XElement XMLPatientRecord = tpp.GetPatientRecord(PID, false, 5000, true);

            if (IsSuccess(XMLPatientRecord).Success == false)
            {
                return new Result<string>
                {
                    Success = false,
                    ErrorMessage = this.IsSuccess(XMLPatientRecord).ErrorMessage,
                    ResultCode = AuditConstCodes.ClinReqHandlerGetPtinfoError
                };
            }
            else
            {
                XElement Response = XMLPatientRecord?.Element("Response");
                string StoredValues = string.Empty;
                bool PelsaRoFlag = false;

                try
                {
                    // A Response without a Clinical element makes this sequence null. The foreach
                    // then throws, and the catch below turns that into a failure carrying the
                    // exception message.
                    foreach (XElement el in Response?.Element("Clinical")?.Elements("Event"))
                    {
                        // Only the first Line is tested for the tag; later lines of the same
                        // narrative do not make an event qualify.
                        string thisLine = el?.Element("Narrative")?.Element("Line")?.Value;
                        if (!string.IsNullOrEmpty(thisLine))
                        {
                            // Each qualifying event overwrites StoredValues, so when several
                            // events carry the tag, the last one in document order is returned.
                            if (thisLine.IndexOf(PelsaRoTag) != -1)
                            {
                                string tmpVal = string.Empty;
                                string Titration = string.Empty;

                                // First store the narrative objects
                                foreach (XElement el2 in el?.Element("Narrative").Elements("Line"))
                                {
                                    string thisStoredLine = el2?.Value;

                                    // Tidy data for HMS
                                    thisStoredLine = thisStoredLine.Replace(" No Med", "No Med");
                                    // Like the "No Med" replacement above, these drop the space
                                    // before the word wherever it appears, so "dose taken" becomes
                                    // "dosetaken". They run before the tag prefix is removed.
                                    thisStoredLine = thisStoredLine.Replace(" Titrating", "Titrating");
                                    thisStoredLine = thisStoredLine.Replace(" taken", "taken");
                                    thisStoredLine = thisStoredLine.Replace("\n", "");
                                    thisStoredLine = thisStoredLine.Replace("H: **PelsaRo** ", "");
                                    // Trace: "H: **PelsaRo** average 130/80" loses its prefix to
                                    // give "average 130/80". It then becomes "Blood pressure
                                    // recorded by patient at home\naverage 130/80", which adds a
                                    // heading line. The match on "average" is case-sensitive.
                                    if (thisStoredLine.IndexOf("average") != -1)
                                    {
                                        thisStoredLine = thisStoredLine.Replace("average", "Blood pressure recorded by patient at home\naverage");
                                    }

                                    if (!string.IsNullOrEmpty(thisStoredLine))
                                    {

                                        // A line containing "Titrating" is held back instead of
                                        // being appended. If several lines contain it, the last
                                        // one wins, and that line goes at the very end, after all
                                        // other lines and codes.
                                        if (thisStoredLine.IndexOf("Titrating") != -1)
                                        {
                                            Titration = thisStoredLine;
                                        }
                                        else
                                        {
                                            tmpVal += thisStoredLine + "\n";
                                        }
                                    }
                                }

                                // Now store the coded elements
                                foreach (XElement el3 in el?.Elements("ClinicalCode"))
                                {
                                    // Attribute("Code") and Attribute("Term") are read without a
                                    // null check. A Code element lacking either attribute
                                    // therefore throws, and the whole method returns the catch
                                    // failure.
                                    string thiscode = el3?.Element("Code")?.Attribute("Code").Value;
                                    string thisTerm = el3?.Element("Code")?.Attribute("Term").Value;
                                    // Removing "O/E - " turns a term such as "O/E - weight" into
                                    // "weight".
                                    thisTerm = thisTerm.Replace("O/E - ", "");
                                    string thisValue = el3?.Element("Value")?.Value;
                                    if (!string.IsNullOrEmpty(thisValue))
                                    {
                                        // Only a trailing zero fraction is removed. For example,
                                        // "120.0" becomes "120", and "10.05" stays "10.05".
                                        thisValue = System.Text.RegularExpressions.Regex.Replace(thisValue, @"\.0+$", "");
                                    }

                                    // Units are appended straight after the value with no space.
                                    // For example, term "X", value "120.0" and units "mmHg"
                                    // produce the line "X 120mmHg".
                                    string thisUnits = el3?.Element("Units")?.Value;

                                    // Not hypertension screen, skip this section
                                    if (!string.IsNullOrEmpty(thisTerm))
                                    {
                                        // Codes equal to "XaJVi" are left out of the text. The
                                        // comparison is exact and case-sensitive.
                                        if (thiscode != "XaJVi")
                                        {
                                            tmpVal += thisTerm + " " + thisValue + thisUnits + "\n";
                                        }
                                    }
                                }

                                // Now pass the item back to the data source
                                PelsaRoFlag = true;
                                // The output order is narrative lines first, then coded lines,
                                // then the held titration line. No newline is added after the
                                // titration line.
                                StoredValues = tmpVal + Titration;
                            }
                        }
                    }

                    if (PelsaRoFlag)
                    {
                        return new Result<string>
                        {
                            Success = true,
                            Data = StoredValues,
                            ResultCode = AuditConstCodes.Interface
                        };
                    }
                    else
                    {
                        // With no tagged event, the raw Response text decides the message. If it
                        // contains "SolneTo App User" anywhere, the patient is a known user with
                        // no stored data; otherwise the patient is reported as not a user.
                        if (Response.ToString().IndexOf("SolneTo App User") != -1)
                        {
                            return new Result<string>
                            {
                                Success = false,
                                ErrorMessage = "No previous PelsaRo Data stored.",
                                ResultCode = AuditConstCodes.ClinReqHandlerGetPtinfoNoPelsaRoClinData
                            };
                        }
                        else
                        {
                            return new Result<string>
                            {
                                Success = false,
                                ErrorMessage = "Not an PelsaRo User.",
                                ResultCode = AuditConstCodes.ClinReqHandlerGetPtinfoNoPelsaRoUser
                            };
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception raised while parsing becomes a failure with the exception
                    // message and no ResultCode.
                    return new Result<string>
                    {
                        Success = false,
                        Data = null,
                        ErrorMessage = ex.Message
                    };
                }
            }
        }

        /// <summary>
        /// Opens the patient's record through GetPatientRecord with the leave-open flag and returns
        /// the full reply XML. A failure is audited under the write-warning code rather than as an
        /// error.
        /// </summary>
        public Result<string> OpenPatientRecord(string NHS)
        {
            XElement XMLPatientRecord = tpp.GetPatientRecord(NHS, true, 5000, true); // leave the record open

            Result<bool> result = IsSuccess(XMLPatientRecord);
            if (!result.Success)
            {
                Audit?.Add(AuditConstCodes.ClinReqHandlerWriteRecordWarning, "Failure:TPP.Interop.PatientAPI.GetPatientRecord LeaveRecordOpen - " + result.ErrorMessage);
                return new Result<string>
                {
                    Success = false,
                    ErrorMessage = result.ErrorMessage,
                    ResultCode = AuditConstCodes.ClinReqHandlerWriteRecordWarning
                };
            }
            else
            {
                Audit?.Add(AuditConstCodes.ClinReqHandlerGetCurrentPtSuccess, "Success:TPP.Interop.PatientAPI.GetPatientRecord LeaveRecordOpen");
                return new Result<string>
                {
                    Success = true,
                    Data = XMLPatientRecord.ToString(),
                    ResultCode = AuditConstCodes.ClinReqHandlerGetCurrentPtSuccess
                };
            }
        }

        /// <summary>
        /// Reads the record with different arguments from the other readers (false, 60000, false)
        /// and copies IsSuccess straight into the result. No audit entry or ResultCode is set, and
        /// Data is filled only on success.
        /// </summary>
        public Result<string> GetResearchRecord(string patientId)
        {
            XElement XMLPatientRecord = tpp.GetPatientRecord(patientId, false, 60000, false);

            Result<bool> result = IsSuccess(XMLPatientRecord);
            return new Result<string>
            {
                Success = result.Success,
                ErrorMessage = result.ErrorMessage,
                Data = result.Success ? XMLPatientRecord.ToString() : null
            };
        }

        /// <summary>
        /// Search TPP for "relevant" clinical data
        /// </summary>
        /// <param name="PID"></param>
        /// <returns></returns>
        public Result<string> GetRxClinData(string PID)
        {
            // Reads the record with the same arguments as GetPelsaRoClinData.
            XElement XMLPatientRecord = tpp.GetPatientRecord(PID, false, 5000, true);

            if (IsSuccess(XMLPatientRecord).Success == false)
            {
                return new Result<string>
                {
                    Success = false,
                    ErrorMessage = this.IsSuccess(XMLPatientRecord).ErrorMessage,
                    ResultCode = AuditConstCodes.ClinReqHandlerGetPtinfoError
                };
            }
            else
            {
                try
                {
                    XElement Response = XMLPatientRecord?.Element("Response");
                    // The drafts are serialised to a JSON array. An empty list serialises as "[]"
                    // and still counts as success.
                    List<MedicationImportDraft> drugs = GetBloodPressureRx(Response);

                    return new Result<string>
                    {
                        Success = true,
                        Data = JsonConvert.SerializeObject(drugs),
                        ResultCode = AuditConstCodes.Interface
                    };
                }
                catch (Exception ex)
                {
                    return new Result<string>
                    {
                        Success = false,
                        Data = null,
                        ErrorMessage = ex.Message
                    };
                }
            }
        }

        /// <summary>
        /// Return current blood pressure medicines as medication catalog import drafts.
        /// </summary>
        /// <param name="CurrentPt"></param>
        /// <returns></returns>
        private static List<MedicationImportDraft> GetBloodPressureRx(XElement CurrentPt)
        {
            // Collects one draft per current Medication or RepeatMedication element across every
            // event, then collapses duplicates. A missing Clinical element falls back to an empty
            // sequence, which gives an empty list.
            List<MedicationImportDraft> rxClinData = [];

            foreach (XElement el in CurrentPt?.Element("Clinical")?.Elements("Event") ?? Enumerable.Empty<XElement>())
            {
                // Only direct children of each event are examined. They are matched by local name,
                // so a namespace on the element does not hide it.
                foreach (XElement medication in el.Elements()
                    .Where(m => m.Name.LocalName is "Medication" or "RepeatMedication"))
                {
                    // Ended medicines are skipped before any catalog lookup.
                    if (IsMedicationEnded(medication))
                    {
                        continue;
                    }

                    // When MedicationCatalogCache.CreateImportDraft returns null, the element is
                    // dropped and contributes nothing to the result.
                    MedicationImportDraft? importDraft = CreateBloodPressureRxPackage(el, medication);
                    if (importDraft != null)
                    {
                        rxClinData.Add(importDraft);
                    }
                }
            }

            return DeduplicateBloodPressureRx(rxClinData);
        }

        /// <summary>
        /// Builds a draft from the Drug element's Name attribute and the Dose text. It then stamps
        /// the draft with the event's DateTime, a start date and the element name; the element name
        /// later breaks ties during deduplication.
        /// </summary>
        private static MedicationImportDraft? CreateBloodPressureRxPackage(XElement el, XElement medication)
        {
            string medicationName = medication?.Element("Drug")?.Attribute("Name")?.Value;
            string doseText = GetElementValue(medication, "Dose");
            MedicationImportDraft? importDraft = MedicationCatalogCache.CreateImportDraft(medicationName, doseText);
            if (importDraft == null)
            {
                return null;
            }

            // SourceEventDateTime keeps the raw attribute text. GetRxEventDate parses it later.
            importDraft.SourceEventDateTime = el?.Attribute("DateTime")?.Value;
            importDraft.StartDate = GetMedicationStartDate(el, medication);
            importDraft.MedicationNode = medication.Name.LocalName;
            return importDraft;
        }

        /// <summary>
        /// Groups drafts by GetRxDedupeKey and keeps one per group: the latest by GetRxEventDate,
        /// with RepeatMedication winning a tie over Medication. The survivors are sorted by
        /// MatchedMedicationName, so output order does not follow record order.
        /// </summary>
        private static List<MedicationImportDraft> DeduplicateBloodPressureRx(List<MedicationImportDraft> rxClinData)
        {
            return rxClinData
                .GroupBy(GetRxDedupeKey)
                .Select(g => g
                    .OrderByDescending(GetRxEventDate)
                    .ThenByDescending(r => r.MedicationNode == "RepeatMedication" ? 1 : 0)
                    .First())
                .OrderBy(r => r.MatchedMedicationName)
                .ToList();
        }

        /// <summary>
        /// The key joins medication ID, dose, unit and frequency with '|'. For example, an ID of
        /// 42, dose 2.5, unit "mg" and no frequency give "42|2.5|mg|". Invariant culture keeps 2.5
        /// from rendering as "2,5", so culture settings cannot split or merge groups. A missing
        /// dose becomes an empty segment.
        /// </summary>
        private static string GetRxDedupeKey(MedicationImportDraft rx)
        {
            string dose = rx.Dose.HasValue
                ? rx.Dose.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : string.Empty;
            return string.Join("|", rx.MatchedMedicationId, dose, rx.Unit, rx.Frequency?.ToString() ?? string.Empty);
        }

        /// <summary>
        /// Prefers the event timestamp, then the start date. If neither parses, DateTime.MinValue
        /// puts the draft last under the descending sort, so any dated draft in the same group
        /// beats it. Parsing follows the current culture.
        /// </summary>
        private static DateTime GetRxEventDate(MedicationImportDraft rx)
        {
            if (DateTime.TryParse(rx.SourceEventDateTime, out DateTime sourceDate))
            {
                return sourceDate;
            }

            if (DateTime.TryParse(rx.StartDate, out DateTime startDate))
            {
                return startDate;
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Takes the first non-blank value of StartDate, StartDateTime or DateStarted on the
        /// medication, and falls back to the event's DateTime attribute. That value goes through
        /// NormalizeSourceDate, which can receive an empty or null value when neither source
        /// exists.
        /// </summary>
        private static string GetMedicationStartDate(XElement el, XElement medication)
        {
            string sourceDate = GetFirstElementValue(medication, "StartDate", "StartDateTime", "DateStarted");
            if (string.IsNullOrWhiteSpace(sourceDate))
            {
                sourceDate = el?.Attribute("DateTime")?.Value;
            }

            return MedicationCatalogCache.NormalizeSourceDate(sourceDate);
        }

        /// <summary>
        /// Checks run in a fixed order. Any non-blank EndReason means ended. Otherwise a non-blank
        /// IsEnded decides alone, counting as ended only for "true" in any letter case, so "false"
        /// or "yes" mean current and EndDate is ignored. Otherwise an EndDate strictly before today
        /// ends the medicine. An EndDate of today, a missing one or an unparseable one all count as
        /// current.
        /// </summary>
        private static bool IsMedicationEnded(XElement medication)
        {
            if (!string.IsNullOrWhiteSpace(GetElementValue(medication, "EndReason")))
            {
                return true;
            }

            string isEnded = GetElementValue(medication, "IsEnded");
            if (!string.IsNullOrWhiteSpace(isEnded))
            {
                return string.Equals(isEnded, "true", StringComparison.OrdinalIgnoreCase);
            }

            return DateTime.TryParse(GetElementValue(medication, "EndDate"), out DateTime endDate)
                && endDate.Date < DateTime.Today;
        }

        /// <summary>
        /// Returns an empty string rather than null for a missing element or parent, so callers can
        /// use IsNullOrWhiteSpace without null checks.
        /// </summary>
        private static string GetElementValue(XElement element, string elementName)
        {
            return element?.Element(elementName)?.Value ?? string.Empty;
        }

        /// <summary>
        /// Whitespace-only values count as absent, so a blank first element falls through to the
        /// next name. An empty string is returned when every named element is blank.
        /// </summary>
        private static string GetFirstElementValue(XElement element, params string[] elementNames)
        {
            foreach (string elementName in elementNames)
            {
                string value = GetElementValue(element, elementName);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return string.Empty;
        }



        /// <summary>
        /// Check that the clinical system is live ie currently active
        /// </summary>
        /// <returns></returns>
        public Result<bool> ClinicalLive()
        {
            // Check the key and identity exist
            if (!this.Settings.ContainsKey("APIKey"))
            {
                return new Result<bool>
                {
                    Success = false,
                    Data = false,
                    ErrorMessage = "No GP system key configured",
                    ResultCode = AuditConstCodes.ClinReqHandlerIsCliniclAliveNoKey
                };
            }
            else
            {
                // The API key is checked only for presence in Settings, and TPP is contacted only
                // when the key exists. A failed activity reply returns Data false with no
                // ErrorMessage or ResultCode.
                XElement activity = tpp.GetCurrentActivity();
                if (IsSuccess(activity).Success == false)
                {
                    return new Result<bool>
                    {
                        Success = false,
                        Data = false
                    };
                }
                else
                {
                    return new Result<bool>
                    {
                        Success = true,
                        Data = true
                    };
                }
            }
        }

        /// <summary>
        /// Returns null when the ID is not a key in GlobalAppts. The dictionary uses the default
        /// comparer, so IDs must match exactly, including case.
        /// </summary>
        private Appointment GetApptByID(string ID)
        {
            Appointment? item = null;
            if (GlobalAppts.ContainsKey(ID))
            {
                item = GlobalAppts[ID];
            }
            return item;
        }

        /// <summary>
        /// Maps TPP status text exactly and case-sensitively. "In Progress" gives InProgress, while
        /// "booked" or "In progress" fall through to Unknown.
        /// </summary>
        private AppointmentStatus GetApptStatus(string status)
        {
            AppointmentStatus retVal;

            switch (status)
            {
                case "Booked":
                    retVal = AppointmentStatus.Booked;
                    break;
                case "Arrived":
                    retVal = AppointmentStatus.Arrived;
                    break;
                case "Waiting":
                    retVal = AppointmentStatus.Waiting;
                    break;
                case "In Progress":
                    retVal = AppointmentStatus.InProgress;
                    break;
                case "Finished":
                    retVal = AppointmentStatus.Finished;
                    break;
                case "Walked":
                    retVal = AppointmentStatus.Walked;
                    break;
                case "DNA":
                    retVal = AppointmentStatus.DNA;
                    break;
                default:
                    retVal = AppointmentStatus.Unknown;
                    break;
            }

            return retVal;
        }

        /// <summary>
        /// Ranks the normal visit flow from Booked (1) to Finished (5). Walked, DNA and Unknown all
        /// return 0, so they rank below Booked.
        /// </summary>
        private int StatusSequence(AppointmentStatus status)
        {
            switch (status)
            {
                case AppointmentStatus.Booked:
                    return 1;
                case AppointmentStatus.Arrived:
                    return 2;
                case AppointmentStatus.Waiting:
                    return 3;
                case AppointmentStatus.InProgress:
                    return 4;
                case AppointmentStatus.Finished:
                    return 5;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Combines the appointment and patient elements into one Appointment. ID, clinician and
        /// clinic type come from the appointment; NHS number, title and names come from the
        /// patient.
        /// </summary>
        private Appointment AppointmentParse(XElement appointment, XElement patient)
        {
            Appointment parsedAppointment = new()
            {
                ID = appointment?.Element("AppointmentUID")?.Value,
                Clinician = appointment?.Element("Clinic")?.Element("UserName")?.Value,
                ClinicType = appointment?.Element("Clinic")?.Element("ClinicType")?.Value,
                Person = new Person(),
            };

            parsedAppointment.Person.ID = patient?.Element("Identity")?.Element("NHSNumber")?.Value;
            parsedAppointment.Person.Title = patient?.Element("Demographics")?.Element("Title")?.Value;
            parsedAppointment.Person.Forename = patient?.Element("Demographics")?.Element("FirstName")?.Value;
            parsedAppointment.Person.Surname = patient?.Element("Demographics")?.Element("Surname")?.Value;
            // A date that fails to parse leaves DOB or Start at its default instead of failing the
            // whole parse.
            if (DateTime.TryParse(patient?.Element("Demographics")?.Element("DateOfBirth")?.Value, out DateTime tmpDate))
            {
                parsedAppointment.Person.DOB = tmpDate;
            }

            if (DateTime.TryParse(appointment?.Element("Clinic")?.Element("Slot")?.Element("DateTimeStart")?.Value, out tmpDate))
            {
                parsedAppointment.Start = tmpDate;
            }

            // Status text goes through GetApptStatus, so an unrecognised value becomes Unknown.
            parsedAppointment.Status = GetApptStatus(appointment?.Element("Status").Value);

            return parsedAppointment;
        }

        /// <summary>
        /// Compares ten fields, including each nested Person field one by one, so two separate
        /// Person objects with equal values still match. String comparisons are ordinal and
        /// case-sensitive, and the method returns on the first difference.
        /// </summary>
        private bool SameByValue(Appointment a, Appointment b)
        {
            if (a.Clinician != b.Clinician)
            {
                return false;
            }

            if (a.ClinicType != b.ClinicType)
            {
                return false;
            }

            if (a.ID != b.ID)
            {
                return false;
            }

            if (a.Person.DOB != b.Person.DOB)
            {
                return false;
            }

            if (a.Person.Forename != b.Person.Forename)
            {
                return false;
            }

            if (a.Person.ID != b.Person.ID)
            {
                return false;
            }

            if (a.Person.Surname != b.Person.Surname)
            {
                return false;
            }

            if (a.Person.Title != b.Person.Title)
            {
                return false;
            }

            if (a.Start != b.Start)
            {
                return false;
            }

            if (a.Status != b.Status)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Confirm the result of a task is a successful response
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        private Result<bool> IsSuccess(XElement e)
        {
            // Confirm response
            if (e == null)
            {
                // The checks run in order: a null reply, an ErrorMessage element, PermanentError
                // equal to "true", then an empty Response. The first check that applies decides
                // the result, and success requires all four to pass. Response is looked for as a
                // direct child of e.
                return new Result<bool>
                {
                    Success = false,
                    ErrorMessage = "Null data"
                };
            }
            else
            {
                // An ErrorMessage element fails the reply even when it is empty. For example,
                // "<Response><ErrorMessage/></Response>" fails with an empty message.
                if (e?.Element("Response")?.Element("ErrorMessage") != null)
                {
                    return new Result<bool>
                    {
                        Success = false,
                        ErrorMessage = e?.Element("Response")?.Element("ErrorMessage")?.Value
                    };
                }
                else
                {
                    // Only the exact text "true" counts here; "True" or "1" pass this check.
                    if (e?.Element("Response")?.Element("PermanentError")?.Value == "true")
                    {
                        return new Result<bool>
                        {
                            Success = false,
                            ErrorMessage = "Permanent error, unspecified"
                        };
                    }
                    else
                    {
                        // Value joins all descendant text, so a missing Response, or one whose
                        // children hold no text, fails here. This check is what guarantees callers
                        // a present Response element on success.
                        if (string.IsNullOrEmpty(e?.Element("Response")?.Value))
                        {
                            return new Result<bool>
                            {
                                Success = false,
                                ErrorMessage = "Permanent error, unspecified OR No patient found"
                            };
                        }
                        else
                        {
                            return new Result<bool>
                            {
                                Success = true,
                                Data = true
                            };
                        }
                    }
                }
            }
        }
    }
}
