/*
 * Adapts a clinical-system interface object to IManager, mostly by reading XML patient records and
 * organisation data into Result objects. Each public read calls one method on the emis field,
 * checks the reply with IsSuccess, parses it, and returns either data with a success code or an
 * error message with an audit code, adding audit entries on most paths. Most readers remove the
 * default MedicalRecord namespace declaration from the reply text and parse it again, so
 * unprefixed XPath such as //PatientList can match. The medication reader instead matches elements
 * by local name on the unmodified reply. Several interface members return fixed failure results
 * without calling the interface.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.Extensions.Logging;
using PelsaRo.Emis.Classes;
using PelsaRo.Interface;
using PelsaRo.Utilities;
using PelsaRo.Utilities.Classes;

namespace PelsaRo.Emis
{
    public class Manager : IManager
    {
        /// <summary>
        /// Created once per manager and used by every call that reaches the clinical system, so all
        /// requests from one manager share this interface instance.
        /// </summary>
        private readonly EMISInterface emis;
        public Settings? Settings { get; set; }
        public Audit Audit { get; set; } = null;
        public Manager()
        {
            // The interface receives this manager, so it can reach this instance's members.
            emis = new EMISInterface(this);
        }

        /// <summary>
        /// Static, so availability can be checked before any Manager or interface instance exists.
        /// The error text comes back through the out parameter.
        /// </summary>
        public static bool IsAvailable(out string errorMessage)
        {
            return EMISInterface.IsAvailable(out errorMessage);
        }

        /// <summary>
        /// Reads the full medical record and builds one SiteListClass per Location element, filling
        /// its type fields from the LocationType list. A Location whose LocationTypeID/DBID is "3"
        /// takes the description and GUID of the type whose LocationTypeRefID is "3".
        /// </summary>
        public Result<List<SiteListClass>> GetSiteList(string PID)
        {
            var response = emis.GetMR(PID);
            // IsSuccess is evaluated again below to fetch the message. It depends only on the same
            // response, so both calls agree.
            if (!IsSuccess(response).Success)
            {
                Audit.Add(Audit.Code.NHS_Record_Requested, "Failure:EMIS GetMedicalRecord for PatientID: " + PID);
                return new Result<List<SiteListClass>>()
                {
                    Success = false,
                    ErrorMessage = IsSuccess(response).ErrorMessage,
                    ResultCode = Audit.Code.NHS_Record_Requested
                };
            }

            // The null-forgiving operator holds because IsSuccess fails on null. Stripping the
            // namespace declaration from the text lets the unqualified XPath below match without a
            // namespace manager.
            XElement resultElement = XElement.Parse(response!.ToString().Replace("xmlns=\"http://www.e-mis.com/emisopen/MedicalRecord\"", ""));

            List<SiteListClass> SiteList = new List<SiteListClass>();
            // The // path searches the whole document and takes the first LocationTypeList found.
            XElement? locationTypeList = resultElement.XPathSelectElement("//LocationTypeList");
            if (locationTypeList == null)
            {
                // A missing list is audited, logged and returned as a failure. It does not produce
                // an empty success.
                return CreateMissingElementResult<List<SiteListClass>>("LocationTypeList", Audit.Code.NHS_Record_Requested);
            }
            // The types must all be collected before the location loop, because each location
            // looks its type up in this list.
            List<LocationType> LocationTypes = new List<LocationType>();
            foreach (XElement element in locationTypeList.Elements("LocationType"))
            {
                LocationTypes.Add(new LocationType(element));
            }
            XElement? locationList = resultElement.XPathSelectElement("//LocationList");
            if (locationList == null)
            {
                return CreateMissingElementResult<List<SiteListClass>>("LocationList", Audit.Code.NHS_Record_Requested);
            }
            List<Location> Locations = new List<Location>();
            foreach (XElement element in locationList.Elements("Location"))
            {
                Locations.Add(new Location(element));
                SiteListClass siteListClass = new SiteListClass();
                // Empty when the location has no LocationTypeID or DBID. It then matches only a
                // type whose ref ID is also empty.
                string ThisLocationTypeID = element.Element("LocationTypeID")?.Element("DBID")?.Value ?? string.Empty;
                siteListClass.LocationName = element.Element("LocationName")?.Value ?? string.Empty;
                siteListClass.LocationRefID = element.Element("RefID")?.Value ?? string.Empty;
                siteListClass.LocationGUID = element.Element("GUID")?.Value ?? string.Empty;

                // With duplicate ref IDs the first type wins. With no match the result is null,
                // and the three type fields below become empty strings.
                LocationType? ThisLocationType = LocationTypes.Where(l => l.LocationTypeRefID == ThisLocationTypeID).FirstOrDefault();

                siteListClass.LocationTypeDescription = ThisLocationType?.LocationTypeDescription ?? string.Empty;
                siteListClass.LocationTypeGUID = ThisLocationType?.LocationTypeGUID ?? string.Empty;
                siteListClass.LocationTypeRefID = ThisLocationType?.LocationTypeRefID ?? string.Empty;
                SiteList.Add(siteListClass);
            }

            return new Result<List<SiteListClass>>()
            {
                Data = SiteList,
                Success = true,
                ResultCode = Audit.Code.Success
            };
        }

        /// <summary>
        /// Always reports failure, with an empty Site as data, so callers must check Success before
        /// using it.
        /// </summary>
        public Result<ISite?> GetSiteDetails()
        {
            return new Result<ISite?>()
            {
                Data = new Site(),
                Success = false
            };
        }

        /// <summary>
        /// Lists the people in the patient's medical record. Each Person element under the first
        /// PeopleList is wrapped as an EMIS_GPUser. An empty PeopleList gives a successful empty
        /// list.
        /// </summary>
        public Result<List<GP>> GetUsers(string PID)
        {
            XElement? response = emis.GetMR(PID);
            if (!IsSuccess(response).Success)
            {
                Audit.Add(Audit.Code.NHS_Record_Requested, "Failure:EMIS GetMedicalRecord for PatientID: " + PID);
                return new Result<List<GP>>()
                {
                    Success = false,
                    ErrorMessage = IsSuccess(response).ErrorMessage,
                    ResultCode = Audit.Code.NHS_Record_Requested
                };
            }

            XElement resultElement = XElement.Parse(response!.ToString().Replace("xmlns=\"http://www.e-mis.com/emisopen/MedicalRecord\"", ""));
            XElement? resultsList = resultElement.XPathSelectElement("//PeopleList");
            if (resultsList == null)
            {
                return CreateMissingElementResult<List<GP>>("PeopleList", Audit.Code.NHS_Record_Requested);
            }

            List<GP> Users = new List<GP>();
            foreach (XElement element in resultsList.Elements("Person"))
            {
                Users.Add(new EMIS_GPUser(element));
            }

            return new Result<List<GP>>()
            {
                Success = true,
                Data = Users,
                ResultCode = Audit.Code.Success
            };
        }

        /// <summary>
        /// Reads users from the organisation call rather than a patient record, taking User
        /// elements under the first UserList. Both the valid and invalid outcomes of the
        /// organisation call are audited.
        /// </summary>
        public Result<List<GP>> GetUsersORG(string PID)
        {
            XElement? response = emis.GetOrganisationV2();
            if (!IsSuccess(response).Success)
            {
                Audit.Add(Audit.Code.EMIS_GetOrganisationV2_Result_Invalid, "Failure:GetOrganisationV2");
                return new Result<List<GP>>()
                {
                    Success = false,
                    ErrorMessage = IsSuccess(response).ErrorMessage,
                    ResultCode = Audit.Code.NHS_Record_Requested
                };
            }
            // Audited before parsing, so a reply without a UserList leaves this success entry
            // followed by the missing-element entry.
            Audit.Add(Audit.Code.EMIS_GetOrganisationV2_Result_Valid, "Success:GetOrganisationV2");
            XElement resultElement = XElement.Parse(response!.ToString().Replace("xmlns=\"http://www.e-mis.com/emisopen/MedicalRecord\"", ""));
            XElement? resultsList = resultElement.XPathSelectElement("//UserList");
            if (resultsList == null)
            {
                return CreateMissingElementResult<List<GP>>("UserList", Audit.Code.EMIS_GetOrganisationV2_Result_Invalid);
            }

            List<GP> Users = new List<GP>();
            foreach (XElement element in resultsList.Elements("User"))
            {
                Users.Add(new EMIS_GPUser(element));
            }

            return new Result<List<GP>>()
            {
                Success = true,
                Data = Users,
                ResultCode = Audit.Code.Success
            };
        }

        /// <summary>
        /// Uses the dedicated demographics call and does not audit a failed call. The first
        /// Registration child of any MedicalRecord element becomes the patient.
        /// </summary>
        public Result<Pt?> GetCurrentDemographics(string PID)
        {
            XElement? response = emis.GetCurrentDemographics(PID);
            if (!IsSuccess(response).Success)
            {
                return new Result<Pt?>()
                {
                    Success = false,
                    ErrorMessage = IsSuccess(response).ErrorMessage,
                    ResultCode = Audit.Code.EMIS_GetCurrentDemographics_Result_Invalid
                };
            }

            XDocument resultDocument = XDocument.Parse(response!.ToString().Replace("xmlns=\"http://www.e-mis.com/emisopen/MedicalRecord\"", ""));
            // XPathSelectElement returns only the first match, so further Registration elements
            // are ignored.
            XElement resultsList = resultDocument.XPathSelectElement("//MedicalRecord/Registration");
            if (resultsList == null)
            {
                return CreateMissingElementResult<Pt?>("MedicalRecord/Registration", Audit.Code.EMIS_GetCurrentDemographics_Result_Invalid);
            }

            PtUser ThisPt = new PtUser(resultsList);

            return new Result<Pt?>()
            {
                Success = true,
                Data = ThisPt,
                ResultCode = Audit.Code.Success
            };
        }

        /// <summary>
        /// Parses exactly like GetCurrentDemographics, but its source is the full medical record
        /// from GetMR, and a failed call is audited with the user name and patient ID.
        /// </summary>
        public Result<Pt?> GetCurrentDemographicsEmail(string PID)
        {
            XElement? response = emis.GetMR(PID);
            if (!IsSuccess(response).Success)
            {
                Audit.Add(Audit.Code.NHS_Record_Requested, "Failure:Emis.Interop.PatientAPI.GetMedicalRecord for EMIS User: " + XMLFactory.tbUsername + " and PatientID: " + PID);
                return new Result<Pt?>()
                {
                    Success = false,
                    ErrorMessage = IsSuccess(response).ErrorMessage,
                    ResultCode = Audit.Code.EMIS_GetCurrentDemographics_Result_Invalid
                };
            }

            XDocument resultDocument = XDocument.Parse(response!.ToString().Replace("xmlns=\"http://www.e-mis.com/emisopen/MedicalRecord\"", ""));
            XElement resultsList = resultDocument.XPathSelectElement("//MedicalRecord/Registration");
            if (resultsList == null)
            {
                return CreateMissingElementResult<Pt?>("MedicalRecord/Registration", Audit.Code.EMIS_GetCurrentDemographics_Result_Invalid);
            }

            PtUser ThisPt = new PtUser(resultsList);

            return new Result<Pt?>()
            {
                Success = true,
                Data = ThisPt,
                ResultCode = Audit.Code.Success
            };
        }

        /// <summary>
        /// Returns the notes from the last consultation whose first element carries the **PelsaRo**
        /// marker. The two failure results let callers tell a known app user with no notes yet from
        /// a patient who is not an app user.
        /// </summary>
        public Result<string?> GetPelsaRoClinData(string PID)
        {
            // The whole record is fetched. The marker search below walks its consultation list.
            XElement? response = emis.GetMR(PID);
            if (!IsSuccess(response).Success)
            {
                Audit.Add(Audit.Code.NHS_Record_Requested, "Failure:Emis.Interop.PatientAPI.GetMedicalRecord for EMIS User: " + XMLFactory.tbUsername + " and PatientID: " + PID);
                return new Result<string?>()
                {
                    Success = false,
                    ErrorMessage = IsSuccess(response).ErrorMessage,
                    ResultCode = Audit.Code.EMIS_GetCurrentDemographics_Result_Invalid
                };
            }

            string StrippedXMLNS = response!.ToString().Replace("xmlns=\"http://www.e-mis.com/emisopen/MedicalRecord\"", "");
            XDocument resultDocument = XDocument.Parse(StrippedXMLNS);
            // A second IsSuccess runs on the MedicalRecord element itself. There it finds an error
            // through a Response child or any ErrorText descendant inside the record.
            XElement? medicalRecord = resultDocument.XPathSelectElement("//MedicalRecord");
            // When the element is missing, IsSuccess(null) supplies the "Null data" message used
            // below.
            if (medicalRecord == null || !IsSuccess(medicalRecord).Success)
            {
                Audit.Add(Audit.Code.NHS_Record_Requested, "Failure:Emis.Interop.PatientAPI.GetMedicalRecord for EMIS User: " + XMLFactory.tbUsername + " and PatientID: " + PID);
                return new Result<string?>()
                {
                    Success = false,
                    ErrorMessage = IsSuccess(medicalRecord).ErrorMessage,
                    ResultCode = Audit.Code.NHS_Record_Requested
                };
            }

            string text = string.Empty;
            bool found = false;
            // Every consultation is checked. A later match overwrites text, so the last marked
            // consultation in document order is returned. A missing ConsultationList gives no
            // iterations.
            foreach (XElement element in medicalRecord.Element("ConsultationList")?.Elements("Consultation") ?? Enumerable.Empty<XElement>())
            {
                // Only the first ConsultationElement's descriptive text is tested for the marker.
                // A marker in a later element does not select the consultation.
                string DescriptiveText = element.Element("ElementList")?.Element("ConsultationElement")?.Element("Event")?.Element("DescriptiveText")?.Value ?? string.Empty;
                if (!string.IsNullOrEmpty(DescriptiveText) && DescriptiveText.IndexOf("**PelsaRo**") != -1)
                {
                    string consultationText = string.Empty;
                    // Builds one line per display term and per unmarked descriptive text, each
                    // starting with a space. Elements (term "BP", text "**PelsaRo** 1") and (term
                    // "", text "note") give " BP\n note\n". The marked text itself is left out.
                    foreach (XElement element2 in element.Element("ElementList")?.Elements("ConsultationElement") ?? Enumerable.Empty<XElement>())
                    {
                        string DisplayTerm = element2.Element("Event")?.Element("DisplayTerm")?.Value ?? string.Empty;
                        string elementText = element2.Element("Event")?.Element("DescriptiveText")?.Value ?? string.Empty;
                        if (!string.IsNullOrEmpty(DisplayTerm))
                        {
                            consultationText = consultationText + " " + DisplayTerm + "\n";
                        }

                        if (!string.IsNullOrEmpty(elementText) && elementText.IndexOf("**PelsaRo**") == -1)
                        {
                            consultationText = consultationText + " " + elementText + "\n";
                        }
                    }

                    // Set even if every element was empty, so a marked consultation can yield an
                    // empty string as successful data.
                    found = true;
                    text = consultationText;
                }
            }

            if (found)
            {
                return new Result<string?>()
                {
                    Success = true,
                    Data = text,
                    ResultCode = Audit.Code.Success
                };
            }

            // The fallback searches the raw stripped text anywhere, not a specific element. It
            // decides between the two failure codes described in the summary.
            if (StrippedXMLNS.IndexOf("OptimiseBP App User") != -1)
            {
                return new Result<string?>()
                {
                    Success = false,
                    ErrorMessage = "No previous PelsaRo Data stored.",
                    ResultCode = Audit.Code.EMIS_NoPreviousPelsaRoDataStored
                };
            }

            return new Result<string?>()
            {
                Success = false,
                ErrorMessage = "Not an PelsaRo User.",
                ResultCode = Audit.Code.EMIS_NotanPelsaRoUser
            };
        }
        /// <summary>
        /// Returns the record's raw XML text on success and null data on failure. No audit entry is
        /// written and no ResultCode is set.
        /// </summary>
        public Result<string> GetResearchRecord(string patientId)
        {
            var response = emis.GetMR(patientId);
            var success = IsSuccess(response);
            return new Result<string>
            {
                Success = success.Success,
                ErrorMessage = success.ErrorMessage,
                Data = success.Success ? response.ToString() : null
            };
        }
        /// <summary>
        /// Turns the record's current medications into deduplicated import drafts serialised as
        /// JSON. A record with no MedicationList gives "[]".
        /// </summary>
        public Result<string> GetRxClinData(string PID)
        {
            var response = emis.GetMR(PID);
            if (!IsSuccess(response).Success)
            {
                Audit.Add(Audit.Code.NHS_Record_Requested,
                    "Failure:Emis.Interop.PatientAPI.GetMedicalRecord for EMIS User: " +
                    XMLFactory.tbUsername + " and PatientID: " + PID);
                return new Result<string>
                {
                    Success = false,
                    ErrorMessage = IsSuccess(response).ErrorMessage,
                    ResultCode = Audit.Code.NHS_Record_Requested
                };
            }

            // The try covers element lookup, catalogue matching and serialisation. Any exception
            // becomes a failure carrying its message, with no audit entry or ResultCode.
            try
            {
                // The lookup is by local name on the unstripped reply, so it works whether or not
                // the elements carry the namespace. The root is tested first, then descendants in
                // document order.
                var medicalRecord = FindElementByLocalName(response, "MedicalRecord");
                if (medicalRecord == null)
                {
                    Audit.Add(Audit.Code.NHS_Record_Requested,
                        "Failure:Emis.Interop.PatientAPI.GetMedicalRecord for EMIS User: " +
                        XMLFactory.tbUsername + " and PatientID: " + PID);
                    return new Result<string>
                    {
                        Success = false,
                        ErrorMessage = "MedicalRecord not found",
                        ResultCode = Audit.Code.NHS_Record_Requested
                    };
                }

                var medicationDrafts = GetBloodPressureRx(medicalRecord);

                return new Result<string>
                {
                    Success = true,
                    Data = Newtonsoft.Json.JsonConvert.SerializeObject(medicationDrafts),
                    ResultCode = Audit.Code.Success
                };
            }
            catch (Exception e)
            {
                return new Result<string>
                {
                    Success = false,
                    ErrorMessage = e.Message
                };
            }
        }

        /// <summary>
        /// Skips ended medications and keeps only those for which
        /// MedicationCatalogCache.CreateImportDraft returns a draft, then hands the list to
        /// deduplication.
        /// </summary>
        private static List<MedicationImportDraft> GetBloodPressureRx(XElement medicalRecord)
        {
            var rawRxClinData = new List<MedicationImportDraft>();
            // A missing MedicationList makes GetChildElement return null, and GetChildElements
            // then yields an empty sequence.
            foreach (var medication in GetChildElements(GetChildElement(medicalRecord, "MedicationList"), "Medication"))
            {
                if (IsMedicationEnded(medication))
                {
                    continue;
                }

                var medicationPackage = CreateBloodPressureRxPackage(medication);
                if (medicationPackage != null)
                {
                    rawRxClinData.Add(medicationPackage);
                }
            }
            return DeduplicateBloodPressureRx(rawRxClinData);
        }

        private static MedicationImportDraft? CreateBloodPressureRxPackage(XElement medication)
        {
            var drug = GetChildElement(medication, "Drug");
            // The Drug/PreparationID/Term chain gives an empty string when any level is missing,
            // so the catalogue always receives non-null text.
            var prescribedThing = GetElementValue(GetChildElement(drug, "PreparationID"), "Term");
            var actionText = GetElementValue(medication, "Dosage");
            var medicationPackage = MedicationCatalogCache.CreateImportDraft(prescribedThing, actionText);
            if (medicationPackage == null)
            {
                return null;
            }

            // AssignedDate is preferred and DateLastIssue is the fallback. A whitespace-only value
            // counts as absent, and when both are absent the value is empty.
            medicationPackage.SourceEventDateTime = GetFirstElementValue(medication, "AssignedDate", "DateLastIssue");
            medicationPackage.StartDate = MedicationCatalogCache.NormalizeSourceDate(medicationPackage.SourceEventDateTime);
            // Always "Medication" here, because GetBloodPressureRx selects elements by that local
            // name.
            medicationPackage.MedicationNode = medication.Name.LocalName;
            return medicationPackage;
        }

        /// <summary>
        /// Groups drafts by medication, dose, unit and frequency, keeps the latest-dated draft in
        /// each group, and sorts the survivors by matched name. OrderByDescending is stable, so on
        /// equal dates the draft earliest in the record is kept.
        /// </summary>
        private static List<MedicationImportDraft> DeduplicateBloodPressureRx(List<MedicationImportDraft> rxClinData)
        {
            return rxClinData
                .GroupBy(GetRxDedupeKey)
                .Select(g => g.OrderByDescending(GetRxEventDate).First())
                .OrderBy(r => r.MatchedMedicationName)
                .ToList();
        }

        /// <summary>
        /// A draft with ID 42, dose 2.5, unit "mg" and no frequency gives "42|2.5|mg|". Invariant
        /// culture keeps the decimal point from becoming a comma, and a null unit joins as empty.
        /// </summary>
        private static string GetRxDedupeKey(MedicationImportDraft rx)
        {
            return string.Join(
                "|",
                rx.MatchedMedicationId,
                rx.Dose?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                rx.Unit,
                rx.Frequency?.ToString() ?? string.Empty);
        }

        /// <summary>
        /// The source date is parsed day-first under en-GB rules, then the normalised start date is
        /// tried with invariant rules. DateTime.MinValue is the last resort, so undated drafts lose
        /// to any dated one in their group.
        /// </summary>
        private static DateTime GetRxEventDate(MedicationImportDraft rx)
        {
            if (DateTime.TryParse(rx.SourceEventDateTime, CultureInfo.GetCultureInfo("en-GB"), DateTimeStyles.AssumeLocal, out var gpDate))
            {
                return gpDate;
            }

            if (DateTime.TryParse(rx.StartDate, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var date))
            {
                return date;
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// A missing or blank status counts as active. Other values are trimmed and uppercased, so
        /// " stopped " becomes "STOPPED" and counts as ended.
        /// </summary>
        private static bool IsMedicationEnded(XElement medication)
        {
            var status = GetElementValue(medication, "Status");
            if (string.IsNullOrWhiteSpace(status))
            {
                return false;
            }

            string normalized = status.Trim().ToUpperInvariant();
            return normalized is "P" or "CANCELLED" or "CANCELED" or "ENDED" or "DISCONTINUED" or "STOPPED";
        }

        /// <summary>
        /// Returns the text of the first direct child with that local name, or an empty string when
        /// the element or child is missing.
        /// </summary>
        private static string GetElementValue(XElement? element, string elementName)
        {
            return GetChildElement(element, elementName)?.Value ?? string.Empty;
        }

        private static string GetFirstElementValue(XElement? element, params string[] elementNames)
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
        /// Null-safe, and matches on local name only, so namespaced and stripped documents behave
        /// the same.
        /// </summary>
        private static XElement? FindElementByLocalName(XElement? element, string elementName)
        {
            if (element == null)
            {
                return null;
            }

            if (element.Name.LocalName == elementName)
            {
                return element;
            }

            return element.Descendants().FirstOrDefault(e => e.Name.LocalName == elementName);
        }

        /// <summary>
        /// Searches only direct children and returns the first with the matching local name, or
        /// null for a null parent.
        /// </summary>
        private static XElement? GetChildElement(XElement? element, string elementName)
        {
            if (element == null)
            {
                return null;
            }

            return element.Elements().FirstOrDefault(e => e.Name.LocalName == elementName);
        }

        /// <summary>
        /// Null-safe: a null parent yields an empty sequence rather than throwing, so loops over it
        /// simply do nothing.
        /// </summary>
        private static IEnumerable<XElement> GetChildElements(XElement? element, string elementName)
        {
            return element?.Elements().Where(e => e.Name.LocalName == elementName) ?? Enumerable.Empty<XElement>();
        }

        public Result<string> GetCurrentSelection(string? PID_BrowserExt = null)
        {
            // The interface reports the selected patient as an integer, which is converted to text
            // below.
            Result<int> response = emis.GetCurrentSelection();
            if (!response.Success)
            {
                return new Result<string>()
                {
                    Success = false,
                    ErrorMessage = response.ErrorMessage,
                    ResultCode = Audit.Code.EMIS_Unable_to_get_current_Patient
                };
            }

            string patientId = response.Data.ToString();

            if (!string.IsNullOrEmpty(patientId))
            {
                Audit.Add(Audit.Code.EMIS_Current_Patient_found, "Success:Emis.Interop.PatientAPI.GetCurrentPatient for EMIS User: " + XMLFactory.tbUsername + " and PatientID: " + patientId);
                return new Result<string>()
                {
                    Success = true,
                    Data = patientId,
                    ResultCode = Audit.Code.Success
                };
            }

            Audit.Add(Audit.Code.EMIS_Noone_selected, "Failure:Emis.Interop.PatientAPI.GetCurrentPatient - No NHS number returned for EMIS User=" + XMLFactory.tbUsername);
            return new Result<string>()
            {
                Success = false,
                ErrorMessage = "No NHS number returned."
            };
        }

        /// <summary>
        /// Searches patients by a free-text term. Asterisks are replaced by spaces first, so
        /// "SMITH*JOHN" is sent as "SMITH JOHN".
        /// </summary>
        public Result<List<Pt>?> GetMatchedPatient(string MatchTerm)
        {
            MatchTerm = MatchTerm.Replace("*", " ");
            Result<string> response = emis.GetMatchedPatient(MatchTerm);
            if (!response.Success)
            {
                return new Result<List<Pt>?>()
                {
                    Success = false,
                    ErrorMessage = response.ErrorMessage,
                    ResultCode = Audit.Code.EMIS_GetMatchedPatient_Result_Invalid
                };
            }

            string? responseText = response.Data;
            // Checked before parsing, so the XmlException handler below only sees non-blank text.
            if (string.IsNullOrWhiteSpace(responseText))
            {
                string errorMessage = "GetMatchedPatient returned an empty response body from EMIS for MatchTerm: " + MatchTerm;
                Audit.Add(Audit.Code.EMIS_GetMatchedPatient_Result_Invalid, errorMessage);
                Log.Write(LogLevel.Error, errorMessage);
                return new Result<List<Pt>?>()
                {
                    Success = false,
                    ErrorMessage = errorMessage,
                    ResultCode = Audit.Code.EMIS_GetMatchedPatient_Result_Invalid
                };
            }

            XElement resultElement;
            try
            {
                // This first parse of the unmodified text exists for validation by IsSuccess. The
                // list is read from a second parse after stripping the namespace.
                resultElement = XElement.Parse(responseText);
            }
            catch (System.Xml.XmlException ex)
            {
                string errorMessage = "GetMatchedPatient returned invalid XML for MatchTerm: " + MatchTerm + ". " + ex.Message + ". XML preview: " + BuildXmlPreview(responseText);
                Audit.Add(Audit.Code.EMIS_GetMatchedPatient_Result_Invalid, errorMessage);
                Log.Write(LogLevel.Error, errorMessage);
                return new Result<List<Pt>?>()
                {
                    Success = false,
                    ErrorMessage = errorMessage,
                    ResultCode = Audit.Code.EMIS_GetMatchedPatient_Result_Invalid
                };
            }

            Result<bool> validation = IsSuccess(resultElement);
            if (!validation.Success)
            {
                return new Result<List<Pt>?>()
                {
                    Success = false,
                    ErrorMessage = validation.ErrorMessage,
                    ResultCode = Audit.Code.EMIS_GetMatchedPatient_Result_Invalid
                };
            }

            // The namespace is removed from the raw text, not the parsed element, which is why the
            // text is parsed again.
            string strippedXml = responseText.Replace("xmlns=\"http://www.e-mis.com/emisopen/MedicalRecord\"", "");
            List<Pt> patients = new List<Pt>();
            try
            {
                XElement results = XElement.Parse(strippedXml);
                XElement resultsList = results.XPathSelectElement("//PatientList");
                if (resultsList == null)
                {
                    string errorMessage = "GetMatchedPatient XML was valid but missing //PatientList for MatchTerm: " + MatchTerm + ". XML preview: " + BuildXmlPreview(strippedXml);
                    Audit.Add(Audit.Code.EMIS_GetMatchedPatient_Result_Invalid, errorMessage);
                    Log.Write(LogLevel.Error, errorMessage);
                    return new Result<List<Pt>?>()
                    {
                        Success = false,
                        ErrorMessage = errorMessage,
                        ResultCode = Audit.Code.EMIS_GetMatchedPatient_Result_Invalid
                    };
                }
                // Each Patient element becomes a PtUser. An empty PatientList still returns
                // success, with an empty list and the found-patient code.
                foreach (XElement element in resultsList.Elements("Patient"))
                {
                    patients.Add(new PtUser(element));
                }
            }
            catch (System.Xml.XmlException exception)
            {
                string errorMessage = "Failed to parse patient list XML for MatchTerm: " + MatchTerm + ". " + exception.Message + ". XML preview: " + BuildXmlPreview(strippedXml);
                Audit.Add(Audit.Code.EMIS_GetMatchedPatient_Result_Invalid, errorMessage);
                Log.Write(LogLevel.Error, errorMessage);
                return new Result<List<Pt>?>()
                {
                    Success = false,
                    ErrorMessage = errorMessage,
                    ResultCode = Audit.Code.EMIS_GetMatchedPatient_Result_Invalid
                };
            }

            if (!string.IsNullOrEmpty(responseText))
            {
                Audit.Add(Audit.Code.EMIS_GetMatchedPatient_Found_Patient, "Success:Emis.Interop.PatientAPI.GetMatchedPatient for EMIS User: " + XMLFactory.tbUsername + " and MatchTerm: " + MatchTerm);
                return new Result<List<Pt>?>()
                {
                    Success = true,
                    Data = patients,
                    ResultCode = Audit.Code.EMIS_GetMatchedPatient_Found_Patient
                };
            }

            Audit.Add(Audit.Code.EMIS_GetMatchedPatient_Result_Invalid, "Failure:Emis.Interop.PatientAPI.GetMatchedPatient - No Match returned for EMIS User=" + XMLFactory.tbUsername);
            return new Result<List<Pt>?>()
            {
                Success = false,
                ErrorMessage = "No Match returned."
            };
        }

        /// <summary>
        /// Flattens line breaks to spaces, trims, and caps the text at 200 characters for log
        /// messages. A 250-character body becomes its first 200 characters plus "...", 203 in all.
        /// A blank body becomes "&lt;empty&gt;".
        /// </summary>
        private static string BuildXmlPreview(string? xmlBody)
        {
            if (string.IsNullOrWhiteSpace(xmlBody))
            {
                return "<empty>";
            }

            string preview = xmlBody.Replace("\r", " ").Replace("\n", " ").Trim();
            return preview.Length <= 200 ? preview : preview.Substring(0, 200) + "...";
        }

        /// <summary>
        /// The parameterless overload always fails and points callers to GetCurrentSelection.
        /// </summary>
        public Result<Pt?> GetCurrentDemographics()
        {
            return new Result<Pt?>
            {
                Success = false,
                ErrorMessage = "Internal Error: Use GetCurrentSelection() instead..."
            };
        }

        /// <summary>
        /// Sends the NHS number, patient ID and target pressures, which default to 0, to the
        /// interface's new-patient filing. Success and failure are audited under the SSO codes.
        /// </summary>
        public Result<string> UpdateClinicalSystemNewPt(string NHS, string PID, int targetSystolic = 0, int targetDiastolic = 0, bool leaveRecordOpen = false)
        {
            var response = emis.CreateNewPt(NHS, PID, targetSystolic, targetDiastolic);

            if (!response.Success)
            {
                Audit.Add(Audit.Code.EMIS_SSO_Failure, "Failure:Emis.Interop.PatientAPI.FileRecord - Unknown error filing 'New PelsaRo User' record for EMIS User: " + XMLFactory.tbUsername + " and NHS No: " + NHS);
                return new Result<string>()
                {
                    Success = false,
                    ErrorMessage = response.ErrorMessage,
                    ResultCode = Audit.Code.EMIS_Unable_to_update_record
                };
            }

            Audit.Add(Audit.Code.EMIS_SSO_Success, "Success:Emis.Interop.PatientAPI.FileRecord - Updated 'New PelsaRo User' record for EMIS User: " + XMLFactory.tbUsername + " and NHS No: " + NHS);
            return new Result<string>()
            {
                Success = true,
                Data = response.ToString(),
                ResultCode = Audit.Code.Success
            };
        }

        /// <summary>
        /// Because of [Optional], CallType is 0 when a caller omits it, and it is passed on
        /// unchanged. A failure is audited with the update-record code, a success with the
        /// calibration code.
        /// </summary>
        public Result<string> UpdateClinicalSystemFileSummary(string NHS, string PID, PelsaRoClinData PelsaRoClinData, [Optional] int CallType)
        {
            var response = emis.CreateFileSummary(NHS, PID, PelsaRoClinData, CallType);

            if (!response.Success)
            {
                Audit.Add(Audit.Code.EMIS_Unable_to_update_record, "Failure:Emis.Interop.PatientAPI.FileRecord - Unknown error filing 'PelsaRo Summary' record for EMIS User: " + XMLFactory.tbUsername + " and NHS No: " + NHS);
                return new Result<string>()
                {
                    Success = false,
                    ErrorMessage = response.ErrorMessage,
                    ResultCode = Audit.Code.EMIS_Unable_to_update_record
                };
            }

            Audit.Add(Audit.Code.Calibration_Updated, "Success:Emis.Interop.PatientAPI.FileRecord - Updated 'PelsaRo Summary' record for EMIS User: " + XMLFactory.tbUsername + " and NHS No: " + NHS);
            return new Result<string>()
            {
                Success = true,
                Data = response.ToString(),
                ResultCode = Audit.Code.Success
            };
        }

        /// <summary>
        /// Always reports failure with no data or message.
        /// </summary>
        public Result<string?> GetCurrentReminders(string NHS)
        {
            return new Result<string?>()
            {
                Success = false
            };
        }

        /// <summary>
        /// Does nothing. There is no appointment cache to clear in this implementation.
        /// </summary>
        public void ClearAppointmentCache() { }

        private static List<Appointment> Appointments = new List<Appointment>();

        /// <summary>
        /// Checks in this order: a null element, an ErrorMessage under Response, a Success child
        /// equal to "False" ignoring case, then any ErrorText descendant. Anything else is a
        /// success. A Response holding &lt;Success&gt;false&lt;/Success&gt; fails even without a
        /// message.
        /// </summary>
        private Result<bool> IsSuccess(XElement? e)
        {
            if (e == null)
            {
                return new Result<bool>() { Success = false, ErrorMessage = "Null data" };
            }

            // The element itself is used when it is named Response, otherwise its Response child.
            // When neither exists, both checks below find nothing and only the ErrorText scan can
            // fail it.
            XElement? response = e.Name.LocalName == "Response" ? e : GetChildElement(e, "Response");
            XElement? errorMessageElement = GetChildElement(response, "ErrorMessage");
            if (errorMessageElement != null)
            {
                return new Result<bool>() { Success = false, ErrorMessage = errorMessageElement.Value };
            }

            XElement? successElement = GetChildElement(response, "Success");
            if (successElement != null &&
                string.Equals(successElement.Value, "False", StringComparison.OrdinalIgnoreCase))
            {
                return new Result<bool>() { Success = false, ErrorMessage = errorMessageElement?.Value };
            }

            // Searches all descendants of the original element, not just the Response, so an
            // ErrorText anywhere in a record marks it as failed.
            XElement? descendantErrorText = e.Descendants().FirstOrDefault(el => el.Name.LocalName == "ErrorText");
            if (descendantErrorText != null)
            {
                return new Result<bool>() { Success = false, ErrorMessage = descendantErrorText.Value };
            }

            return new Result<bool>() { Success = true, Data = true };
        }

        /// <summary>
        /// Audits and logs the same message and returns a failure carrying the given code, so each
        /// missing-element path needs a single return statement.
        /// </summary>
        private Result<T?> CreateMissingElementResult<T>(string elementName, Audit.Code resultCode)
        {
            string errorMessage = "EMIS response did not contain the expected " + elementName + " element.";
            Audit.Add(resultCode, errorMessage);
            Log.Write(LogLevel.Error, errorMessage);
            return new Result<T?>()
            {
                Success = false,
                ErrorMessage = errorMessage,
                ResultCode = resultCode
            };
        }
    }
}
