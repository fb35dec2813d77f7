// Stand-in for the EMIS Web partner API COM library EM_PACC (coclass PatientAccessEMISWebV4_3),
// which can't be had here. It holds only the members the EMIS manager (008) calls and answers them
// from the organisation/user/location/patient store in emis-store.xml beside this assembly: sign-in
// for the CDB and supplier the store names, one live session at a time, the XML documents 008
// parses, and FileRecord adding the filed consultation to the patient's record for the rest of the
// process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace EM_PACC
{
    public interface IPatientAccessEMISWebV4_3
    {
        void InitializeWithID(int systemType, string webServerAddress, string uci, string volGroup, string cdb, string supplierId,
            out object cdbOut, out object productName, out object version, out object loginId, out object errorText, out object outcome, out object sessionId);
        void GetCurrentPatientID(string sessionId, out int patientId, out object errorText, out object outcome);
        void GetMatchedPatient(string sessionId, string matchTerm, out object matchedXml, out object errorText, out object outcome);
        void GetPatientDemographics(string sessionId, int patientId, out object xml, out object errorText, out object outcome);
        void GetOrganisationV2(string sessionId, out object xml, out object errorText, out object outcome);
        void GetMedicalRecord(string sessionId, int patientId, out object xml, out object errorText, out object outcome);
        void FileRecord(string sessionId, string appName, string patientId, string xml, string extra, out object result, out object outcome);
    }

    [Guid("A89DCB7B-2E8E-464C-ADBE-91AC13590F1D")]
    public class PatientAccessEMISWebV4_3 : IPatientAccessEMISWebV4_3
    {
        static readonly XNamespace Ns = "http://www.e-mis.com/emisopen/MedicalRecord";
        static readonly object Sync = new object();
        static XElement store;
        // The host keeps one signed-in session; signing in again expires the one before.
        static string liveSession;

        static string StorePath => Path.Combine(Path.GetDirectoryName(new Uri(typeof(PatientAccessEMISWebV4_3).Assembly.CodeBase).LocalPath), "emis-store.xml");
        static XElement Store => store ??= XElement.Load(StorePath);

        // EMIS Web counts as installed on this machine while its store is there; without it the
        // class can't be created, as an unregistered COM class can't.
        public PatientAccessEMISWebV4_3()
        {
            if (!File.Exists(StorePath)) throw new COMException("Class not registered", unchecked((int)0x80040154));
        }

        public void InitializeWithID(int systemType, string webServerAddress, string uci, string volGroup, string cdb, string supplierId,
            out object cdbOut, out object productName, out object version, out object loginId, out object errorText, out object outcome, out object sessionId)
        {
            lock (Sync)
            {
                cdbOut = cdb; productName = (string)Store.Attribute("ProductName"); version = (string)Store.Attribute("Version");
                loginId = null; sessionId = null; errorText = "";
                if (cdb != (string)Store.Attribute("CDB")) { outcome = "-1"; errorText = "Unknown organisation CDB " + cdb + "."; return; }
                if (supplierId != (string)Store.Attribute("SupplierID")) { outcome = "3"; errorText = "Supplier ID not recognised."; return; }
                liveSession = Guid.NewGuid().ToString("N");
                loginId = (string)Store.Attribute("LoginID");
                sessionId = liveSession;
                outcome = "4";
            }
        }

        public void GetCurrentPatientID(string sessionId, out int patientId, out object errorText, out object outcome)
        {
            lock (Sync)
            {
                patientId = 0;
                if (!Live(sessionId, out errorText, out outcome)) return;
                var selected = (string)Store.Attribute("SelectedPatient");
                if (string.IsNullOrEmpty(selected)) { outcome = "3"; errorText = "No patient selected."; return; }
                patientId = int.Parse(selected);
                outcome = "1";
            }
        }

        public void GetMatchedPatient(string sessionId, string matchTerm, out object matchedXml, out object errorText, out object outcome)
        {
            lock (Sync)
            {
                matchedXml = null;
                if (!Live(sessionId, out errorText, out outcome)) return;
                var words = (matchTerm ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var found = Store.Elements("Patient").Select(p => p.Element("Registration")).Where(r => words.Length > 0 && words.All(w =>
                    new[] { "CallingName", "FamilyName", "NhsNumber" }.Any(f => ((string)r.Element(f) ?? "").StartsWith(w, StringComparison.OrdinalIgnoreCase)))).ToList();
                if (found.Count == 0) { outcome = "3"; errorText = "No patients match " + matchTerm + "."; return; }
                matchedXml = InNamespace(new XElement("PatientMatches", new XElement("PatientList", found.Select(r => new XElement("Patient", r.Elements()))))).ToString();
                outcome = "1";
            }
        }

        public void GetPatientDemographics(string sessionId, int patientId, out object xml, out object errorText, out object outcome) =>
            Record(sessionId, patientId, p => new[] { p.Element("Registration") }, out xml, out errorText, out outcome);

        public void GetMedicalRecord(string sessionId, int patientId, out object xml, out object errorText, out object outcome) =>
            Record(sessionId, patientId, p => new[] { Store.Element("PeopleList"), Store.Element("LocationTypeList"), Store.Element("LocationList") }.Concat(p.Elements()), out xml, out errorText, out outcome);

        public void GetOrganisationV2(string sessionId, out object xml, out object errorText, out object outcome)
        {
            lock (Sync)
            {
                xml = null;
                if (!Live(sessionId, out errorText, out outcome)) return;
                xml = InNamespace(new XElement("Organisation", new XElement("OrganisationName", (string)Store.Attribute("OrganisationName")),
                    new XElement("UserList", Store.Element("PeopleList").Elements("Person").Select(p => new XElement("User", p.Attributes(), p.Elements()))),
                    Store.Element("LocationTypeList"), Store.Element("LocationList"))).ToString();
                outcome = "1";
            }
        }

        public void FileRecord(string sessionId, string appName, string patientId, string xml, string extra, out object result, out object outcome)
        {
            lock (Sync)
            {
                if (!Live(sessionId, out result, out outcome)) return;
                var patient = Patient(patientId);
                if (patient == null) { outcome = "-1"; result = "Patient " + patientId + " not found."; return; }
                var filed = XElement.Parse(xml);
                var elements = filed.Descendants(Ns + "ElementList").FirstOrDefault() ?? filed.Descendants("ElementList").FirstOrDefault();
                if (elements == null || !elements.Elements().Any()) { outcome = "-1"; result = "The request holds no consultation elements."; return; }
                var consultations = patient.Element("ConsultationList");
                if (consultations == null) patient.Add(consultations = new XElement("ConsultationList"));
                consultations.Add(new XElement("Consultation", new XElement("AssignedDate", DateTime.Today.ToString("dd/MM/yyyy")),
                    new XElement("Source", appName), WithoutNamespace(elements)));
                result = "Filed " + elements.Elements().Count() + " elements.";
                outcome = "1";
            }
        }

        void Record(string sessionId, int patientId, Func<XElement, IEnumerable<XElement>> parts, out object xml, out object errorText, out object outcome)
        {
            lock (Sync)
            {
                xml = null;
                if (!Live(sessionId, out errorText, out outcome)) return;
                var patient = Patient(patientId.ToString());
                if (patient == null) { outcome = "-1"; errorText = "Patient " + patientId + " not found."; return; }
                xml = InNamespace(new XElement("MedicalRecord", parts(patient))).ToString();
                outcome = "1";
            }
        }

        static bool Live(string sessionId, out object errorText, out object outcome)
        {
            var live = sessionId != null && sessionId == liveSession;
            errorText = live ? "" : "Session has expired, please log in again.";
            outcome = live ? "1" : "2";
            return live;
        }

        static XElement Patient(string id) => Store.Elements("Patient").FirstOrDefault(p => (string)p.Element("Registration")?.Element("DBID") == id);

        static XElement InNamespace(XElement element) =>
            new XElement(Ns + element.Name.LocalName, element.Attributes(), element.Nodes().Select(n => n is XElement e ? InNamespace(e) : n));

        static XElement WithoutNamespace(XElement element) =>
            new XElement(element.Name.LocalName, element.Attributes().Where(a => !a.IsNamespaceDeclaration), element.Nodes().Select(n => n is XElement e ? WithoutNamespace(e) : n));
    }
}
