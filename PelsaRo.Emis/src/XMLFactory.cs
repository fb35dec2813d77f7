/*
 * Builds request XML by reading template files from the XML folder under the application base
 * directory, replacing comment placeholders with values from public static fields, and parsing the
 * result into an XElement. Callers must set those fields (organisations, user, CDB, person and
 * location identifiers, web server address) before calling. GetCurrentDemographics, GetMR and
 * UpdateRecord also rebuild the shared url field on each call. UpdateRecord picks one of four
 * filing templates from the blood-pressure averages, then appends coded events, renumbers elements
 * and prunes comment or target elements. Several call methods return a new empty
 * ClientIntegrationRequest element.
 */
using PelsaRo.Emis.Classes;
using PelsaRo.Interface;
using PelsaRo.Utilities;
using PelsaRo.Utilities.Classes;
using System;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Linq;

namespace PelsaRo.Emis
{

    public static class XMLFactory
    {
        /// <summary>
        /// Captured once when the type is initialised, and substituted for the fixed DEV24748 token
        /// in every template.
        /// </summary>
        public static string MachineName = Environment.MachineName;

        /// <summary>
        /// These shared settings are read by the builders below and start empty. string.Replace
        /// with an empty value deletes the placeholder, so a request built before they are set
        /// still parses but carries blanks.
        /// </summary>
        public static string tbUsername = "";
        public static string SupplierID = "";
        public static string validationSalt = "";
        public static string tbReceivingOrganisation = "";
        public static string tbSendingOrganisation = "";
        public static string tbWebServerAddress = "";
        public static string auditIdentity = "";
        public static string tbThumbprint = "";

        public static string CDB = "";

        /// <summary>
        /// Person and location identifiers are used only by UpdateRecord. There, LocationName and
        /// LocationTypeDescription are escaped and the rest are inserted as they are.
        /// </summary>
        public static string PersonGUID = "";
        public static string PersonRefID = "";
        public static string LocationRefID = "";
        public static string LocationGUID = "";
        public static string LocationName = "";
        public static string LocationTypeDescription = "";
        public static string LocationTypeRefID = "";
        public static string LocationTypeGUID = "";
        public static bool ClinDebug = false;
        /// <summary>
        /// Overwritten by each method that fills a WebServiceAddress placeholder, from
        /// tbWebServerAddress with an /ITK path. Because the field is shared, the most recent such
        /// call decides its value.
        /// </summary>
        private static Uri url = new Uri("http://localhost:8093");
        /// <summary>
        /// Read at each use, so a process running past midnight files the new date.
        /// </summary>
        private static DateTime dateTime => DateTime.Today;
        /// <summary>
        /// Ends with a separator even where the host gives the base directory without one (a
        /// program hosted in another AppDomain), so the template paths below stay inside it.
        /// </summary>
        private static string rootpath = System.AppContext.BaseDirectory.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;


        #region Call methods

        /// <summary>
        /// Returns a fresh empty ClientIntegrationRequest element through NewClientIntegration.
        /// GetAppointmentSlotsAll, GetDiary, SetAppointmentStatus, GetPracticeData and
        /// GetCurrentReminders do the same.
        /// </summary>
        public static XElement PatientSearch(string FirstName, string Surname, string PostCode, string Telephone, string Gender, DateTime? DateOfBirth) => NewClientIntegration();

        public static XElement GetAppointmentSlotsAll(DateTime? from, DateTime? to) => NewClientIntegration();

        public static XElement GetDiary(DateTime? start = null, DateTime? end = null, string siteName = null, bool? appointmentsOnly = null, bool? visitsOnly = null) => NewClientIntegration();

        /// <summary>
        /// ArriveAppointment and SendInAppointment only fix the status argument and pass everything
        /// to SetAppointmentStatus.
        /// </summary>
        public static XElement ArriveAppointment(string NHS, string slot) => SetAppointmentStatus(NHS, slot, AppointmentStatus.Arrived);

        public static XElement SendInAppointment(string NHS, string slot) => SetAppointmentStatus(NHS, slot, AppointmentStatus.SendIn);

        public static XElement SetAppointmentStatus(string NHS, string slotID, AppointmentStatus status) => NewClientIntegration();

        public static XElement GetPracticeData() => NewClientIntegration();

        /// <summary>
        /// Reads the demographics template as text, fills each placeholder by plain text
        /// replacement and parses the result. A missing template throws FileNotFoundException
        /// because of FileMode.Open.
        /// </summary>
        public static XElement GetCurrentDemographics(string tbNhsNumber)
        {
            // Rebuilt before the template is filled so that the WebServiceAddress placeholder gets
            // the current server. A tbWebServerAddress that does not form a valid host makes the
            // Uri constructor throw UriFormatException.
            url = new Uri("http://" + tbWebServerAddress + "/ITK");
            string xml = "";
            // FileShare.ReadWrite lets the template be read even while another handle has it open
            // for writing. The using block disposes the reader together with the stream it owns.
            using (StreamReader streamReader = new StreamReader(new FileStream(rootpath + "XML/GetDemographicsRequest.xml", FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                xml = streamReader.ReadToEnd();
            }
            // Placeholders are XML comments, so a placeholder the template lacks is skipped, and
            // one left unreplaced stays a harmless comment that still parses.
            xml = xml.Replace("<!--EmisTestHarness:CDB-->", CDB);
            xml = xml.Replace("<!--EmisTestHarness:auditIdentity-->", auditIdentity);
            xml = xml.Replace("<!--EmisTestHarness:ExternalUserName-->", tbUsername);
            xml = xml.Replace("<!--EmisTestHarness:ReceivingOrganisationNacs-->", tbReceivingOrganisation);
            xml = xml.Replace("<!--EmisTestHarness:SendingTradingPartnerIdentifier-->", tbSendingOrganisation);
            xml = xml.Replace("<!--EmisTestHarness:NhsNumber-->", tbNhsNumber);
            xml = xml.Replace("<!--EmisTestHarness:WebServiceAddress-->", url.ToString());
            // The fixed token is replaced wherever it appears in the text, not only inside a
            // placeholder.
            xml = xml.Replace("DEV24748", MachineName);

            return XElement.Parse(xml);
        }

        /// <summary>
        /// Follows the same steps as GetCurrentDemographics, but with the record-request template.
        /// </summary>
        public static XElement GetMR(string tbNhsNumber)
        {
            url = new Uri("http://" + tbWebServerAddress + "/ITK");
            string xml = "";
            using (StreamReader streamReader = new StreamReader(new FileStream(rootpath + "XML/GetRecordRequest.xml", FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                xml = streamReader.ReadToEnd();
            }
            xml = xml.Replace("<!--EmisTestHarness:CDB-->", CDB);
            xml = xml.Replace("<!--EmisTestHarness:auditIdentity-->", auditIdentity);
            xml = xml.Replace("<!--EmisTestHarness:ExternalUserName-->", tbUsername);
            xml = xml.Replace("<!--EmisTestHarness:ReceivingOrganisationNacs-->", tbReceivingOrganisation);
            xml = xml.Replace("<!--EmisTestHarness:SendingTradingPartnerIdentifier-->", tbSendingOrganisation);
            xml = xml.Replace("<!--EmisTestHarness:NhsNumber-->", tbNhsNumber);
            xml = xml.Replace("<!--EmisTestHarness:WebServiceAddress-->", url.ToString());
            xml = xml.Replace("DEV24748", MachineName);

            return XElement.Parse(xml);
        }

        public static XElement GetCurrentReminders(string NHS) => NewClientIntegration();

        /// <summary>
        /// Fills only CDB, the two organisation placeholders and the machine token, and leaves url
        /// untouched.
        /// </summary>
        public static XElement GetActiveUsers()
        {
            string xml = "";
            using (StreamReader streamReader = new StreamReader(new FileStream(rootpath + "XML/GetActiveUsers.xml", FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                xml = streamReader.ReadToEnd();
            }
            xml = xml.Replace("<!--EmisTestHarness:CDB-->", CDB);
            xml = xml.Replace("<!--EmisTestHarness:ReceivingOrganisationNacs-->", tbReceivingOrganisation);
            xml = xml.Replace("<!--EmisTestHarness:SendingTradingPartnerIdentifier-->", tbSendingOrganisation);
            xml = xml.Replace("DEV24748", MachineName);

            return XElement.Parse(xml);
        }
        /// <summary>
        /// Fills the same placeholders as GetCurrentDemographics except the NHS number and the web
        /// service address.
        /// </summary>
        public static XElement GetCurrentSelection()
        {
            string xml = "";
            using (StreamReader streamReader = new StreamReader(new FileStream(rootpath + "XML/GetCurrentPatientIdExample.xml", FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                xml = streamReader.ReadToEnd();
            }
            xml = xml.Replace("<!--EmisTestHarness:CDB-->", CDB);
            xml = xml.Replace("<!--EmisTestHarness:auditIdentity-->", auditIdentity);
            xml = xml.Replace("<!--EmisTestHarness:ExternalUserName-->", tbUsername);
            xml = xml.Replace("<!--EmisTestHarness:ReceivingOrganisationNacs-->", tbReceivingOrganisation);
            xml = xml.Replace("<!--EmisTestHarness:SendingTradingPartnerIdentifier-->", tbSendingOrganisation);
            xml = xml.Replace("DEV24748", MachineName);

            return XElement.Parse(xml);
        }

        public static XElement UpdateRecord(int Type, string NHS, PelsaRoClinData PelsaRoClinData, int CallType = 0)
        {
            url = new Uri("http://" + tbWebServerAddress + "/ITK");
            string templatePath;
            // Both averages must parse as whole numbers above zero. The && chain stops at the
            // first failure, so dbp is parsed only when the systolic check passes. For example,
            // AvSBP "138" with AvDBP "0" gives false, and so does a decimal such as "138.5".
            bool hasAverage = int.TryParse(PelsaRoClinData.AvSBP, out int sbp) && sbp > 0 &&
                              int.TryParse(PelsaRoClinData.AvDBP, out int dbp) && dbp > 0;
            // Any request other than Type 0 that lacks a usable average is moved to the no-BP
            // summary. For example, Type 1 or Type 7 without an average becomes 2, while Type 0 is
            // left alone.
            if (Type != 0 && !hasAverage)
            {
                Type = 2;
            }

            // Applied after that downgrade, so with CallType 3 and a valid average even Type 0
            // becomes the BP-only request.
            if(CallType == 3 && hasAverage)
            {
                Type = 3;
            }

            // Type selects the template: 0 problem request, 1 summary, 2 summary without BP, 3 BP
            // only. Any other value uses the problem-request template.
            switch (Type)
            {
                case 0:
                    templatePath = rootpath + "XML/FileRecord_ProblemRequest.xml";
                    break;
                case 1:
                    templatePath = rootpath + "XML/FileRecord_Summary.xml";
                    break;
                case 2:
                    templatePath = rootpath + "XML/FileRecord_Summary_noBP.xml";
                    break;
                case 3:
                    templatePath = rootpath + "XML/FileRecord_Summary_onlyBP.xml";
                    break;
                default:
                    templatePath = rootpath + "XML/FileRecord_ProblemRequest.xml";
                    break;
            }

            string xml = "";
            using (StreamReader streamReader = new StreamReader(new FileStream(templatePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                xml = streamReader.ReadToEnd();
            }
            xml = xml.Replace("<!--EmisTestHarness:auditIdentity-->", auditIdentity);
            xml = xml.Replace("<!--EmisTestHarness:ExternalUserName-->", tbUsername);
            xml = xml.Replace("<!--EmisTestHarness:ReceivingOrganisationNacs-->", tbReceivingOrganisation);
            xml = xml.Replace("<!--EmisTestHarness:SendingTradingPartnerIdentifier-->", tbSendingOrganisation);
            xml = xml.Replace("<!--EmisTestHarness:NhsNumber-->", NHS);
            xml = xml.Replace("<!--EmisTestHarness:WebServiceAddress-->", url.ToString());
            // Each GUID placeholder gets its own new value, but a placeholder that appears twice
            // gets the same value in both places. The closing --> keeps GUID1 from matching inside
            // GUID10 or GUID11.
            xml = xml.Replace("<!--EmisTestHarness:GUID1-->", Guid.NewGuid().ToString());
            xml = xml.Replace("<!--EmisTestHarness:GUID2-->", Guid.NewGuid().ToString());
            xml = xml.Replace("<!--EmisTestHarness:GUID3-->", Guid.NewGuid().ToString());
            xml = xml.Replace("<!--EmisTestHarness:GUID4-->", Guid.NewGuid().ToString());
            xml = xml.Replace("<!--EmisTestHarness:GUID5-->", Guid.NewGuid().ToString());
            xml = xml.Replace("<!--EmisTestHarness:GUID6-->", Guid.NewGuid().ToString());
            xml = xml.Replace("<!--EmisTestHarness:GUID7-->", Guid.NewGuid().ToString());
            xml = xml.Replace("<!--EmisTestHarness:GUID8-->", Guid.NewGuid().ToString());
            xml = xml.Replace("<!--EmisTestHarness:GUID9-->", Guid.NewGuid().ToString());
            xml = xml.Replace("<!--EmisTestHarness:GUID10-->", Guid.NewGuid().ToString());
            xml = xml.Replace("<!--EmisTestHarness:GUID11-->", Guid.NewGuid().ToString());
            xml = xml.Replace("<!--EmisTestHarness:UserID-->", PersonRefID);
            xml = xml.Replace("<!--EmisTestHarness:UserGUID-->", PersonGUID);
            xml = xml.Replace("<!--EmisTestHarness:LocationRefID-->", LocationRefID);
            xml = xml.Replace("<!--EmisTestHarness:LocationGUID-->", LocationGUID);
            // Names are free text, escaped like the BP values below.
            xml = xml.Replace("<!--EmisTestHarness:LocationName-->", XmlText(LocationName));
            xml = xml.Replace("<!--EmisTestHarness:LocationTypeDescription-->", XmlText(LocationTypeDescription));
            xml = xml.Replace("<!--EmisTestHarness:LocationTypeRefID-->", LocationTypeRefID);
            xml = xml.Replace("<!--EmisTestHarness:LocationTypeGUID-->", LocationTypeGUID);
            xml = xml.Replace("<!--EmisTestHarness:CDB-->", CDB);
            // Today's date is written as two-digit day, two-digit month and four-digit year under
            // the invariant culture, so the separator is a slash whatever the regional settings.
            // DateBP formats the reading's TimeTaken the same way.
            xml = xml.Replace("<!--EmisTestHarness:Date-->", dateTime.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture));
            xml = xml.Replace("<!--EmisTestHarness:DateBP-->", PelsaRoClinData.TimeTaken.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture));
            // Clinical text goes through XmlText, so characters such as & and < become entities
            // before parsing, and a null value becomes an empty string.
            xml = xml.Replace("<!--PelsaRo:BPSummary-->", XmlText(PelsaRoClinData.BPFullText));
            xml = xml.Replace("<!--PelsaRo:BPSystolic-->", XmlText(PelsaRoClinData.AvSBP));
            xml = xml.Replace("<!--PelsaRo:BPDiastolic-->", XmlText(PelsaRoClinData.AvDBP));
            xml = xml.Replace("<!--PelsaRo:BPTargetSystolic-->", XmlText(PelsaRoClinData.TargetSBP));
            xml = xml.Replace("<!--PelsaRo:BPTargetDiastolic-->", XmlText(PelsaRoClinData.TargetDBP));
            xml = xml.Replace("<!--PelsaRo:BPMeds-->", XmlText(PelsaRoClinData.CurrentTitratingMedication));
            xml = xml.Replace("DEV24748", MachineName);
            // All later edits are made on this parsed tree rather than on the text.
            XElement recordXml = XElement.Parse(xml);
            // Only the no-BP summary prunes comment elements. It does so before coded events are
            // appended, so appended events are never candidates for removal.
            if (Type == 2)
            {
                RemoveEmptyCommentElements(recordXml);
            }
            if (PelsaRoClinData.CodedEvents?.Count > 0)
            {
                // Taken from the root so that new elements share the template's default namespace
                // and the ns-qualified lookups below find them.
                XNamespace ns = recordXml.Name.Namespace;
                // A template without an ElementList fails here with InvalidOperationException
                // rather than silently dropping the coded events.
                XElement elementList = recordXml.Descendants(ns + "ElementList").FirstOrDefault() ?? throw new InvalidOperationException("EMIS filing template has no consultation element list.");
                // Numbering continues after the template's existing elements. With three already
                // present, the first appended event gets DisplayOrder 3.
                int displayOrder = elementList.Elements(ns + "ConsultationElement").Count();
                foreach (PelsaRoCodedEvent codedEvent in PelsaRoClinData.CodedEvents)
                {
                    // Builds the Code and TermID blocks from the same event, and only TermID trims
                    // trailing dots. A code "ABC.." therefore gives Value "ABC.." under Code and
                    // "ABC" under TermID.
                    XElement CodeElement(string name) => new XElement(ns + name,
                        new XElement(ns + "Value", name == "TermID" ? codedEvent.Code.TrimEnd('.') : codedEvent.Code),
                        new XElement(ns + "Scheme", codedEvent.Scheme),
                        new XElement(ns + "Term", codedEvent.Description),
                        new XElement(ns + "MapCode", codedEvent.SnomedCode),
                        new XElement(ns + "MapScheme", "SNOMED"));
                    string commentText = codedEvent.Narrative;
                    // The narrative is written only when it is not blank and is not already found,
                    // case-sensitively, inside BPFullText. A null BPFullText counts as empty, so
                    // then any non-blank narrative is added.
                    bool addCommentText = !string.IsNullOrWhiteSpace(commentText) && !(PelsaRoClinData.BPFullText ?? string.Empty).Contains(commentText, StringComparison.Ordinal);
                    // Arguments are evaluated left to right, so RefID reads displayOrder after
                    // DisplayOrder's post-increment: DisplayOrder 3 pairs with RefID 4. The
                    // XElement constructor ignores null content, which is how DescriptiveText is
                    // left out.
                    elementList.Add(new XElement(ns + "ConsultationElement",
                        new XElement(ns + "DisplayOrder", displayOrder++),
                        new XElement(ns + "Header",
                            new XElement(ns + "Term", "Comment")),
                        new XElement(ns + "Event",
                            new XElement(ns + "RefID", displayOrder),
                            new XElement(ns + "GUID", Guid.NewGuid().ToString()),
                            new XElement(ns + "AssignedDate", codedEvent.OccurredOn.ToString("dd/MM/yyyy")),
                            new XElement(ns + "AuthorID",
                                new XElement(ns + "RefID", PersonRefID)),
                            new XElement(ns + "OriginalAuthor",
                                new XElement(ns + "User",
                                    new XElement(ns + "RefID", PersonRefID))),
                            new XElement(ns + "DisplayTerm", codedEvent.Description),
                            addCommentText ? new XElement(ns + "DescriptiveText", commentText) : null,
                            CodeElement("Code"),
                            CodeElement("TermID"),
                            new XElement(ns + "EventType", "1"),
                            new XElement(ns + "Abnormal", "0"))));
                }
                // Renumbers every ConsultationElement, template and appended alike, from zero,
                // with each Event RefID one above its DisplayOrder. Two template elements plus one
                // event end as 0/1, 1/2, 2/3. SetElementValue creates either element when it is
                // missing.
                int codedDisplayOrder = 0;
                foreach (XElement consultationElement in elementList.Elements(ns + "ConsultationElement"))
                {
                    consultationElement.SetElementValue(ns + "DisplayOrder", codedDisplayOrder++);
                    XElement eventElement = consultationElement.Element(ns + "Event");
                    if (eventElement != null)
                    {
                        eventElement.SetElementValue(ns + "RefID", codedDisplayOrder);
                    }
                }
            }
            // Only Type 0 strips the target rows. A default-case Type such as 7 with an average
            // uses the same template but keeps them.
            if (Type == 0)
            {
                RemoveTargetElement(recordXml, "Target systolic blood pressure");
                RemoveTargetElement(recordXml, "Target diastolic blood pressure");
            }
            return recordXml;
        }

        /// <summary>
        /// Removes comment elements that have nothing to show: the Header term is "Comment", the
        /// Event has EventType "1", DescriptiveText is blank or absent, and every Event child is
        /// one of the listed metadata names in the document namespace. An event that carries a
        /// DisplayTerm or a Code therefore survives.
        /// </summary>
        private static void RemoveEmptyCommentElements(XElement recordXml)
        {
            XNamespace ns = recordXml.Name.Namespace;
            var metadataNames = new System.Collections.Generic.HashSet<string>
            {
                "RefID",
                "GUID",
                "AssignedDate",
                "AuthorID",
                "OriginalAuthor",
                "DescriptiveText",
                "EventType",
                "Abnormal"
            };

            // ToList collects the matches before removal, so the tree is not changed while
            // Descendants is still being enumerated.
            foreach (XElement element in recordXml
                .Descendants(ns + "ConsultationElement")
                .Where(element => (string)element.Element(ns + "Header")?.Element(ns + "Term") == "Comment")
                .Where(element =>
                {
                    var eventElement = element.Element(ns + "Event");
                    return eventElement != null
                        && (string)eventElement.Element(ns + "EventType") == "1"
                        && string.IsNullOrWhiteSpace((string)eventElement.Element(ns + "DescriptiveText"))
                        && eventElement.Elements().All(child =>
                            child.Name.Namespace == ns && metadataNames.Contains(child.Name.LocalName));
                })
                .ToList())
            {
                element.Remove();
            }
        }

        /// <summary>
        /// Matches by local name only, ignoring namespaces. It removes each ConsultationElement
        /// that has any descendant DisplayTerm equal to displayTerm, ignoring case, and a term
        /// found nowhere leaves the tree unchanged.
        /// </summary>
        private static void RemoveTargetElement(XElement recordXml, string displayTerm)
        {
            foreach (XElement element in recordXml.Descendants()
                .Where(element => element.Name.LocalName == "ConsultationElement" &&
                    element.Descendants().Any(descendant =>
                        descendant.Name.LocalName == "DisplayTerm" &&
                        string.Equals(descendant.Value, displayTerm, StringComparison.OrdinalIgnoreCase)))
                .ToList())
            {
                element.Remove();
            }
        }

        /// <summary>
        /// SecurityElement.Escape turns &amp;, &lt;, &gt;, quote and apostrophe into entities. Null
        /// input becomes an empty string first, and the trailing ?? keeps the result non-null.
        /// </summary>
        private static string XmlText(string value) => SecurityElement.Escape(value ?? string.Empty) ?? string.Empty;

        /// <summary>
        /// Each call creates a new unparented element with no namespace, attributes or children.
        /// </summary>
        private static XElement NewClientIntegration() => new XElement("ClientIntegrationRequest");
        #endregion

        /// <summary>
        /// Reformats XML text with indented elements, each attribute on its own line and no
        /// declaration. Malformed input throws XmlException from XElement.Parse before anything is
        /// written.
        /// </summary>
        public static string PrettyXML(string xml)
        {
            StringBuilder stringBuilder = new StringBuilder();

            XElement element = XElement.Parse(xml);

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            settings.Indent = true;
            settings.NewLineOnAttributes = true;

            // Disposing the writer flushes its output into stringBuilder, which is why the result
            // is read only after the using block.
            using (XmlWriter xmlWriter = XmlWriter.Create(stringBuilder, settings))
            {
                element.Save(xmlWriter);
            }

            return stringBuilder.ToString();
        }

    }
}
