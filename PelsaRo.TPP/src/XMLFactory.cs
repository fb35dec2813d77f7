/*
 * Builds ClientIntegrationRequest XML messages for the clinical system. Every public builder
 * starts from NewClientIntegration, which stamps the shared static APIKey and DeviceID plus a
 * fresh RequestUID, then appends Function and FunctionVersion and usually a FunctionParameters
 * block. APIKey and DeviceID are read when a request is built, so they must be assigned before the
 * first builder call and a later change only affects later requests. Builders return the element
 * without sending it; PrettyXML formats XML text for display.
 */
using PelsaRo.Utilities;
using PelsaRo.Utilities.Classes;
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using System.Xml.Linq;
namespace PelsaRo.TPP
{
    public static class XMLFactory
    {
        /// <summary>
        /// Static and shared by all callers; its current value is copied into every request as it
        /// is built.
        /// </summary>
        public static string APIKey = "";
        public static string DeviceID = "";
        public static bool ClinDebug = false;

        /// <summary>
        /// Only non-empty arguments become parameter elements, so null and "" are treated alike;
        /// DateOfBirth is passed through as the caller's string without reformatting.
        /// </summary>
        public static XElement PatientSearch(string? FirstName, string Surname, string? PostCode, string Telephone, string Gender, string DateOfBirth)
        {
            var TPPXml = NewClientIntegration();
            TPPXml.Add(new XElement("Function", "PatientSearch"));
            TPPXml.Add(new XElement("FunctionVersion", "1.0"));
            var parameters = new XElement("FunctionParameters");
            if (!string.IsNullOrEmpty(FirstName)) { parameters.Add(new XElement("FirstName", FirstName)); }
            if (!string.IsNullOrEmpty(Surname)) { parameters.Add(new XElement("Surname", Surname)); }
            if (!string.IsNullOrEmpty(PostCode)) { parameters.Add(new XElement("PostCode", PostCode)); }
            if (!string.IsNullOrEmpty(Telephone)) { parameters.Add(new XElement("Telephone", Telephone)); }
            if (!string.IsNullOrEmpty(Gender)) { parameters.Add(new XElement("Gender", Gender)); }
            if (!string.IsNullOrEmpty(DateOfBirth)) { parameters.Add(new XElement("DateOfBirth", DateOfBirth)); }
            TPPXml.Add(parameters);
            return TPPXml;
        }

        public static XElement GetAppointmentSlotsAll(DateTime? from, DateTime? to)
        {
            var TPPXml = NewClientIntegration();
            TPPXml.Add(new XElement("Function", "GetAppointmentSlots"));
            TPPXml.Add(new XElement("FunctionVersion", "1.0"));
            var parameters = new XElement("FunctionParameters");
            // DateTime content is written by XElement in XML round-trip form including the time
            // part, unlike GetDiary, which sends dates only.
            if (from.HasValue) { parameters.Add(new XElement("MinDateTime", from.Value)); }
            if (to.HasValue) { parameters.Add(new XElement("MaxDateTime", to.Value)); }
            TPPXml.Add(parameters);
            return TPPXml;
        }
        public static XElement GetDiary(DateTime? start, DateTime? end, String? siteName, bool? appointmentsOnly, bool? visitsOnly)
        {
            var TPPXml = NewClientIntegration();
            TPPXml.Add(new XElement("Function", "GetDiary"));
            TPPXml.Add(new XElement("FunctionVersion", "1.0"));
            var parameters = new XElement("FunctionParameters");
            // The "yyyy-MM-dd" format drops the time of day, so any time on the start or end value
            // is not sent.
            if (start.HasValue) { parameters.Add(new XElement("MinDateTime", start.Value.ToString("yyyy-MM-dd"))); }
            if (end.HasValue) { parameters.Add(new XElement("MaxDateTime", end.Value.ToString("yyyy-MM-dd"))); }
            if (!string.IsNullOrEmpty(siteName)) { parameters.Add(new XElement("SiteName", siteName)); }
            // These flags are empty marker elements; null or false omits them, and both may be
            // sent together.
            if (appointmentsOnly == true) { parameters.Add(new XElement("Appointments", "")); }
            if (visitsOnly == true) { parameters.Add(new XElement("Visits", "")); }
            TPPXml.Add(parameters);
            return TPPXml;
        }
        public static XElement ArriveAppointment(string NHS, string slot)
        {
            return SetAppointmentStatus(NHS, slot, AppointmentStatus.Arrived);
        }
        public static XElement SendInAppointment(string NHS, string slot)
        {
            return SetAppointmentStatus(NHS, slot, AppointmentStatus.Waiting);
        }
        /// <summary>
        /// The enum is written as its name text, e.g. AppointmentStatus.Waiting becomes "Waiting";
        /// a null slotID yields an empty AppointmentUID element rather than omitting it.
        /// </summary>
        public static XElement SetAppointmentStatus(string NHS, string? slotID, AppointmentStatus status)
        {
            var TPPXml = NewClientIntegration();
            TPPXml.Add(new XElement("Function", "UpdatePatientRecord"));
            TPPXml.Add(new XElement("FunctionVersion", "1.0"));
            var parameters = new XElement("FunctionParameters");
            parameters.Add(new XElement("Identity", new XElement("NhsNumber", NHS)));
            parameters.Add(new XElement("NonClinical",
                new XElement("Appointment",
                    new XElement("AppointmentUID", slotID),
                    new XElement("Status", status)
                    )));
            TPPXml.Add(parameters);
            return TPPXml;
        }
        /// <summary>
        /// Takes no arguments but still adds an empty FunctionParameters element.
        /// </summary>
        public static XElement GetPracticeData()
        {
            var TPPXml = NewClientIntegration();
            TPPXml.Add(new XElement("Function", "GetOrganisationMetaData"));
            TPPXml.Add(new XElement("FunctionVersion", "1.0"));
            var parameters = new XElement("FunctionParameters");
            TPPXml.Add(parameters);
            return TPPXml;
        }
        /// <summary>
        /// XElement.Parse throws XmlException on malformed input; output has no XML declaration, is
        /// indented, and puts each attribute on its own line.
        /// </summary>
        public static string PrettyXML(string xml)
        {
            StringBuilder sb = new StringBuilder();
            XElement element = XElement.Parse(xml);
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            settings.Indent = true;
            settings.NewLineOnAttributes = true;
            using (XmlWriter xmlWriter = XmlWriter.Create(sb, settings))
            {
                element.Save(xmlWriter);
            }
            return sb.ToString();
        }


        /// <summary>
        /// Filter/Demographics narrows GetPatientRecord to demographics; a null PID omits the
        /// Identity element altogether.
        /// </summary>
        public static XElement GetCurrentDemographics(string? PID)
        {
            var TPPXml = NewClientIntegration();
            TPPXml.Add(new XElement("Function", "GetPatientRecord"));
            TPPXml.Add(new XElement("FunctionVersion", "1.0"));

            var parameters = new XElement("FunctionParameters");
            if (PID != null)
                parameters.Add(new XElement("Identity", new XElement("NhsNumber", PID)));
            parameters.Add(new XElement("Filter", new XElement("Demographics")
                ));
            TPPXml.Add(parameters);

            return TPPXml;
        }

        /// <summary>
        /// Same function as GetCurrentDemographics but with no Filter, and the LeaveRecordOpen
        /// marker is added only when requested.
        /// </summary>
        public static XElement GetPatientRecord(string? PID, bool leaveRecordOpen = false)
        {
            var TPPXml = NewClientIntegration();
            TPPXml.Add(new XElement("Function", "GetPatientRecord"));
            TPPXml.Add(new XElement("FunctionVersion", "1.0"));

            var parameters = new XElement("FunctionParameters");
            if (PID != null)
                parameters.Add(new XElement("Identity", new XElement("NhsNumber", PID)));
            if (leaveRecordOpen)
                parameters.Add(new XElement("LeaveRecordOpen"));
            TPPXml.Add(parameters);

            return TPPXml;
        }

        /// <summary>
        /// Unlike the PID-taking builders, Identity is always added here, so a null NHS produces an
        /// empty NhsNumber element.
        /// </summary>
        public static XElement GetCurrentReminders(string NHS)
        {
            var TPPXml = NewClientIntegration();
            TPPXml.Add(new XElement("Function", "GetPatientRecord"));
            TPPXml.Add(new XElement("FunctionVersion", "1.0"));

            var parameters = new XElement("FunctionParameters");
            parameters.Add(new XElement("Identity", new XElement("NhsNumber", NHS)));
            parameters.Add(new XElement("Filter", new XElement("Reminders")));
            TPPXml.Add(parameters);

            return TPPXml;
        }

        /// <summary>
        /// Sends no FunctionParameters element at all, as does GetCurrentActivity.
        /// </summary>
        public static XElement GetCurrentSelection()
        {
            var TPPXml = NewClientIntegration();
            TPPXml.Add(new XElement("Function", "GetCurrentSelection"));
            TPPXml.Add(new XElement("FunctionVersion", "1.0"));
            return TPPXml;
        }
        public static XElement GetCurrentActivity()
        {
            var TPPXml = NewClientIntegration();
            TPPXml.Add(new XElement("Function", "GetCurrentActivity"));
            TPPXml.Add(new XElement("FunctionVersion", "1.0"));
            return TPPXml;
        }

        /// <summary>
        /// Adds one Event with a fixed narrative line and a single coded entry: Data_Code becomes
        /// the Scheme attribute and Data_Value the Code attribute, while FreeText goes into a Term
        /// child element rather than a Term attribute.
        /// </summary>
        public static XElement UpdateRecordNewPt(string NHS, string Data_Code, string Data_Value, string FreeText, int targetSystolic = 0, int targetDiastolic = 0, bool leaveRecordOpen = false)
        {
            var TPPXml = NewClientIntegration();
            TPPXml.Add(new XElement("Function", "UpdatePatientRecord"));
            TPPXml.Add(new XElement("FunctionVersion", "1.0"));

            var parameters = new XElement("FunctionParameters");
            parameters.Add(new XElement("Identity", new XElement("NhsNumber", NHS)));
            parameters.Add(new XElement("Clinical",
                new XElement("Event", new XElement("Narrative", new XElement("Line", "H: SolneTo App User")),
                    new XElement("ClinicalCode", new XElement("Code", new XAttribute("Scheme", Data_Code), new XAttribute("Code", Data_Value)), new XElement("Term", FreeText))
                    )));
            if (leaveRecordOpen) parameters.Add(new XElement("LeaveRecordOpen"));

            TPPXml.Add(parameters);
            return TPPXml;
        }

        public static XElement UpdateRecordFileSummary(string NHS, PelsaRoClinData PelsaRoClinData, [Optional] int CallType)
        {
            var TPPXml = NewClientIntegration();
            TPPXml.Add(new XElement("Function", "UpdatePatientRecord"));
            TPPXml.Add(new XElement("FunctionVersion", "1.0"));

            var parameters = new XElement("FunctionParameters");
            parameters.Add(new XElement("Identity", new XElement("NhsNumber", NHS)));
            // Coded readings are added only when AvSBP is non-empty and not "0"; AvDBP is not
            // checked, and otherwise only the narrative event is sent.
            if (!string.IsNullOrEmpty(PelsaRoClinData.AvSBP) && PelsaRoClinData.AvSBP != "0")
            {
                // CallType is marked [Optional], so a caller that omits it passes 0; only an
                // explicit 3 takes the other branch.
                if (CallType != 3)
                {
                    // The first Event carries the narrative; the second, stamped with TimeTaken,
                    // holds three CTV3 codes: the home-recorded marker, then systolic and
                    // diastolic values in mmHg, each with Comparator "4".
                    parameters.Add(new XElement("Clinical",
                        new XElement("Event", new XElement("Narrative", NarrativeLine(PelsaRoClinData))),
                        new XElement("Event", new XAttribute("DateTime", PelsaRoClinData.TimeTaken),
                            new XElement("ClinicalCode", new XElement("Code", new XAttribute("Scheme", "CTV3"), new XAttribute("Code", "XaJVi"), new XAttribute("Term", "Blood pressure recorded by patient at home"))),
                            new XElement("ClinicalCode", new XElement("Code", new XAttribute("Scheme", "CTV3"), new XAttribute("Code", "XaKFx"), new XAttribute("Term", "O/E - Systolic BP reading")), new XElement("Value", PelsaRoClinData.AvSBP), new XElement("Units", "mmHg"), new XElement("Comparator", "4")),
                            new XElement("ClinicalCode", new XElement("Code", new XAttribute("Scheme", "CTV3"), new XAttribute("Code", "XaKFw"), new XAttribute("Term", "O/E - Diastolic BP reading")), new XElement("Value", PelsaRoClinData.AvDBP), new XElement("Units", "mmHg"), new XElement("Comparator", "4"))
                            )));
                }
                else
                {
                    parameters.Add(new XElement("Clinical",
                        new XElement("Event", new XElement("Narrative", NarrativeLine(PelsaRoClinData))),
                        new XElement("Event", new XAttribute("DateTime", PelsaRoClinData.TimeTaken),
                            new XElement("ClinicalCode", new XElement("Code", new XAttribute("Scheme", "CTV3"), new XAttribute("Code", "XaJVi"), new XAttribute("Term", "Blood pressure recorded by patient at home"))),
                            new XElement("ClinicalCode", new XElement("Code", new XAttribute("Scheme", "CTV3"), new XAttribute("Code", "XaKFx"), new XAttribute("Term", "O/E - Systolic BP reading")), new XElement("Value", PelsaRoClinData.AvSBP), new XElement("Units", "mmHg"), new XElement("Comparator", "4")),
                            new XElement("ClinicalCode", new XElement("Code", new XAttribute("Scheme", "CTV3"), new XAttribute("Code", "XaKFw"), new XAttribute("Term", "O/E - Diastolic BP reading")), new XElement("Value", PelsaRoClinData.AvDBP), new XElement("Units", "mmHg"), new XElement("Comparator", "4"))
                        )));
                }
            }
            else
            {
                parameters.Add(new XElement("Clinical", new XElement("Event", new XElement("Narrative", NarrativeLine(PelsaRoClinData)))));
            }
            // LeaveRecordOpen is added for every CallType except 3.
            if (CallType != 3)
            {
                parameters.Add(new XElement("LeaveRecordOpen"));
            }

            // Both branches above add a Clinical element, so it is found here; each coded event is
            // appended to it as its own Event dated by OccurredOn.
            if (PelsaRoClinData.CodedEvents != null)
            {
                System.Xml.Linq.XElement? clinical = parameters.Element("Clinical");
                if (clinical != null)
                {
                    foreach (var cev in PelsaRoClinData.CodedEvents)
                    {
                        clinical.Add(new XElement("Event", new XAttribute("DateTime", cev.OccurredOn),
                            new XElement("ClinicalCode", new XElement("Code", new XAttribute("Scheme", cev.Scheme), new XAttribute("Code", cev.Code), new XAttribute("Term", cev.Description)))
                        ));
                    }
                }
            }

            TPPXml.Add(parameters);
            return TPPXml;
        }

        /// <summary>
        /// Builds one Line: a header, a newline, then BPFullText (null becomes empty), plus the
        /// medication on a further line prefixed by a space when it is not blank, e.g. text "A"
        /// with medication "B" gives "H: **PelsaRo** \nA\n B".
        /// </summary>
        private static XElement NarrativeLine(PelsaRoClinData pelsaRoClinData)
        {
            string Narrativetxt = "H: **PelsaRo** \n" + (pelsaRoClinData.BPFullText ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(pelsaRoClinData.CurrentTitratingMedication))
            {
                Narrativetxt += "\n " + pelsaRoClinData.CurrentTitratingMedication;
            }
            return new XElement("Line", Narrativetxt);
        }

        /// <summary>
        /// Returns null for zero or negative targets, and adding null content to an XElement adds
        /// nothing, so callers can pass the result straight in; 140 is written as "140.0".
        /// </summary>
        private static XElement? TargetSystolicClinicalCode(int targetSystolic)
        {
            if (targetSystolic <= 0) return null;
            return new XElement("ClinicalCode",
                new XElement("Code", new XAttribute("Scheme", "CTV3"), new XAttribute("Code", "XaI9f"),
                    new XAttribute("Term", "Target systolic blood pressure")),
                new XElement("Value", targetSystolic + ".0"),
                new XElement("Units", "mmHg"), new XElement("Comparator", "4"));
        }

        /// <summary>
        /// Same rule as the systolic helper, with the diastolic code; 90 is written as "90.0".
        /// </summary>
        private static XElement? TargetDiastolicClinicalCode(int targetDiastolic)
        {
            if (targetDiastolic <= 0) return null;
            return new XElement("ClinicalCode",
                new XElement("Code", new XAttribute("Scheme", "CTV3"), new XAttribute("Code", "XaI9g"),
                    new XAttribute("Term", "Target diastolic blood pressure")),
                new XElement("Value", targetDiastolic + ".0"),
                new XElement("Units", "mmHg"), new XElement("Comparator", "4"));
        }


        /// <summary>
        /// A new GUID is generated per call, so each built request, including a rebuilt retry,
        /// carries a distinct RequestUID; DeviceVersion is fixed at "1".
        /// </summary>
        private static XElement NewClientIntegration()
        {
            var TPPXml = new XElement("ClientIntegrationRequest");
            TPPXml.Add(new XElement("APIKey", APIKey));
            TPPXml.Add(new XElement("DeviceID", DeviceID));
            TPPXml.Add(new XElement("DeviceVersion", "1"));
            TPPXml.Add(new XElement("RequestUID", System.Guid.NewGuid().ToString()));
            return TPPXml;
        }
    }
}
