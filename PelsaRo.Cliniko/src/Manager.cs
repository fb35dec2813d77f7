/*
 * Implements IManager against Cliniko through a ClinikoInterface client, blocking on each async
 * call and parsing the returned JSON text with Json.NET. Results are wrapped in Result objects
 * carrying Audit codes. Methods that call the client first check its Success flag and pass its
 * ErrorMessage on. Where they parse, they do so inside a try block, so malformed JSON becomes a
 * failed Result. Cliniko businesses are reported as sites and practitioners as users. Previous
 * PelsaRo data is found by paging through a patient's treatment notes and flattening the first
 * matching note into text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using PelsaRo.Cliniko.Classes;
using PelsaRo.Interface;
using PelsaRo.Utilities;
using PelsaRo.Utilities.Classes;

namespace PelsaRo.Cliniko
{
    public class Manager : IManager
    {
        /// <summary>
        /// Created once in the constructor, which hands this manager to the client. The same client
        /// then serves every call.
        /// </summary>
        private readonly ClinikoInterface cliniko;

        public Manager()
        {
            cliniko = new ClinikoInterface(this);
        }

        public Settings Settings { get; set; }
        /// <summary>
        /// Logging calls go through Audit?.Add, so they are skipped when this property is null.
        /// </summary>
        public Audit Audit { get; set; }

        /// <summary>
        /// Only the first business in the response is used. Its id fills ODS and every location
        /// reference and GUID field, its name fills both Name and LocationName, and any missing
        /// field becomes an empty string.
        /// </summary>
        public Result<ISite> GetSiteDetails()
        {
            // GetAwaiter().GetResult() blocks until the request finishes and rethrows the first
            // exception without wrapping it in an AggregateException. Because this call sits
            // outside the try, an exception thrown by the client leaves this method.
            var businesses = cliniko.GetBusinesses().GetAwaiter().GetResult();
            if (!businesses.Success)
            {
                return new Result<ISite> { Success = false, ErrorMessage = businesses.ErrorMessage, ResultCode = Audit.Code.DEFAULT_ERROR };
            }

            try
            {
                // A missing businesses key and an empty array both give null here and lead to the
                // no-businesses failure. Invalid JSON makes JObject.Parse throw, which the catch
                // turns into a failed Result.
                var business = JObject.Parse(businesses.Data)["businesses"]?.FirstOrDefault();
                if (business == null)
                {
                    return new Result<ISite> { Success = false, ErrorMessage = "No Cliniko businesses found.", ResultCode = Audit.Code.DEFAULT_ERROR };
                }

                var result = new Site
                {
                    Name = business["name"]?.ToString() ?? string.Empty,
                    ODS = business["id"]?.ToString() ?? string.Empty,
                    Phone = business["phone"]?.ToString() ?? string.Empty,
                    Email = business["email"]?.ToString() ?? string.Empty,
                    LocationName = business["name"]?.ToString() ?? string.Empty,
                    LocationRefID = business["id"]?.ToString() ?? string.Empty,
                    LocationGUID = business["id"]?.ToString() ?? string.Empty,
                    LocationTypeDescription = "Cliniko business",
                    LocationTypeRefID = business["id"]?.ToString() ?? string.Empty,
                    LocationTypeGUID = business["id"]?.ToString() ?? string.Empty
                };

                return new Result<ISite> { Success = true, Data = result, ResultCode = Audit.Code.ITEM_PROCESSED_SUCCESSFULLY };
            }
            catch (Exception e)
            {
                return new Result<ISite> { Success = false, ErrorMessage = e.Message, ResultCode = Audit.Code.DEFAULT_ERROR };
            }
        }

        /// <summary>
        /// PID is not read. Each business becomes one entry with its id in every reference field. A
        /// missing businesses key yields an empty list with Success true, not a failure.
        /// </summary>
        public Result<List<SiteListClass>> GetSiteList(string PID)
        {
            var businesses = cliniko.GetBusinesses().GetAwaiter().GetResult();
            if (!businesses.Success)
            {
                return new Result<List<SiteListClass>> { Success = false, ErrorMessage = businesses.ErrorMessage, ResultCode = Audit.Code.DEFAULT_ERROR };
            }

            try
            {
                var result = JObject.Parse(businesses.Data)["businesses"]
                    ?.Children()
                    .Select(business => new SiteListClass
                    {
                        LocationName = business["name"]?.ToString() ?? string.Empty,
                        LocationRefID = business["id"]?.ToString() ?? string.Empty,
                        LocationGUID = business["id"]?.ToString() ?? string.Empty,
                        LocationTypeDescription = "Cliniko business",
                        LocationTypeRefID = business["id"]?.ToString() ?? string.Empty,
                        LocationTypeGUID = business["id"]?.ToString() ?? string.Empty
                    })
                    .ToList() ?? new List<SiteListClass>();

                return new Result<List<SiteListClass>> { Success = true, Data = result, ResultCode = Audit.Code.ITEM_PROCESSED_SUCCESSFULLY };
            }
            catch (Exception e)
            {
                return new Result<List<SiteListClass>> { Success = false, ErrorMessage = e.Message, ResultCode = Audit.Code.DEFAULT_ERROR };
            }
        }

        /// <summary>
        /// PID is not read. Each element of the practitioners array becomes one Cliniko_GPUser,
        /// cast to GP to match the list type. A missing practitioners key gives an empty successful
        /// list.
        /// </summary>
        public Result<List<GP>> GetUsers(string PID)
        {
            var practitioners = cliniko.GetPractitioners().GetAwaiter().GetResult();
            if (!practitioners.Success)
            {
                return new Result<List<GP>> { Success = false, ErrorMessage = practitioners.ErrorMessage, ResultCode = Audit.Code.DEFAULT_ERROR };
            }

            try
            {
                var result = JObject.Parse(practitioners.Data)["practitioners"]
                    ?.Children()
                    .Select(practitioner => (GP)new Cliniko_GPUser(practitioner))
                    .ToList() ?? new List<GP>();

                return new Result<List<GP>> { Success = true, Data = result, ResultCode = Audit.Code.ITEM_PROCESSED_SUCCESSFULLY };
            }
            catch (Exception e)
            {
                return new Result<List<GP>> { Success = false, ErrorMessage = e.Message, ResultCode = Audit.Code.DEFAULT_ERROR };
            }
        }

        /// <summary>
        /// The patient id must be supplied by the caller. Any non-blank value is echoed back
        /// unchanged, and a null or blank one fails with UNSUPPORTED_FUNCTION.
        /// </summary>
        public Result<string> GetCurrentSelection(string PID_BrowserExt = null)
        {
            if (!string.IsNullOrWhiteSpace(PID_BrowserExt))
            {
                return new Result<string> { Success = true, Data = PID_BrowserExt, ResultCode = Audit.Code.ITEM_PROCESSED_SUCCESSFULLY };
            }

            return new Result<string> { Success = false, ErrorMessage = "Cliniko patient selection requires the browser extension or Cliniko patient button.", ResultCode = Audit.Code.UNSUPPORTED_FUNCTION };
        }

        /// <summary>
        /// MatchTerm is split on '*' as first*last. "Jane*Smith" searches Jane and Smith, "Jane"
        /// searches Jane with an empty last name, and "*Smith" searches an empty first name with
        /// Smith. Anything after a second '*' is ignored. A null term becomes an empty first name.
        /// </summary>
        public Result<List<Pt>> GetMatchedPatient(string MatchTerm)
        {
            var terms = (MatchTerm ?? string.Empty).Split('*');
            var firstName = terms.Length > 0 ? terms[0] : string.Empty;
            var lastName = terms.Length > 1 ? terms[1] : string.Empty;

            var patients = cliniko.SearchPatients(firstName, lastName).GetAwaiter().GetResult();
            if (!patients.Success)
            {
                return new Result<List<Pt>> { Success = false, ErrorMessage = patients.ErrorMessage, ResultCode = Audit.Code.FAILURE_RETRIEVING_PATIENT };
            }

            try
            {
                var result = JObject.Parse(patients.Data)["patients"]
                    ?.Children()
                    .Select(patient => (Pt)new PtUser(patient))
                    .ToList() ?? new List<Pt>();

                // An empty result is reported as a failure with PATIENT_MATCH_ZERO_RESULTS, and
                // Data still holds the empty list.
                if (result.Count == 0)
                {
                    return new Result<List<Pt>> { Success = false, Data = result, ErrorMessage = "No matching Cliniko patients found.", ResultCode = Audit.Code.PATIENT_MATCH_ZERO_RESULTS };
                }

                // PATIENT_MATCH_1_FOUND is used for any non-zero count, so two or more matches
                // also get this code.
                Audit?.Add(Audit.Code.PATIENT_MATCH_1_FOUND, $"Success:Cliniko.SearchPatients({firstName} {lastName})");
                return new Result<List<Pt>> { Success = true, Data = result, ResultCode = Audit.Code.PATIENT_MATCH_1_FOUND };
            }
            catch (Exception e)
            {
                return new Result<List<Pt>> { Success = false, ErrorMessage = e.Message, ResultCode = Audit.Code.FAILURE_RETRIEVING_PATIENT };
            }
        }

        /// <summary>
        /// Only the chosen patient id reaches the client; the blood pressure targets and
        /// leaveRecordOpen are not read. Success is logged and returned as UPDATE_OPTBPLIB_SETTINGS
        /// and failure as FAILURE_LOADING_USER_SETTINGS. No try block surrounds the call, so a
        /// thrown exception propagates.
        /// </summary>
        public Result<string> UpdateClinicalSystemNewPt(string NHS, string PID, int targetSystolic = 0, int targetDiastolic = 0, bool leaveRecordOpen = false)
        {
            var patientId = GetPatientId(NHS, PID);
            var result = cliniko.CreateNewPatientNote(patientId).GetAwaiter().GetResult();
            if (!result.Success)
            {
                Audit?.Add(Audit.Code.FAILURE_LOADING_USER_SETTINGS, $"Failure:Cliniko.CreateNewPatientNote - {result.ErrorMessage}");
                return new Result<string> { Success = false, ErrorMessage = result.ErrorMessage, ResultCode = Audit.Code.FAILURE_LOADING_USER_SETTINGS };
            }

            Audit?.Add(Audit.Code.UPDATE_OPTBPLIB_SETTINGS, "Success:Cliniko.CreateNewPatientNote");
            return new Result<string> { Success = true, Data = result.Data, ResultCode = Audit.Code.UPDATE_OPTBPLIB_SETTINGS };
        }

        /// <summary>
        /// CallType is not read. The clinical data object goes whole to the client, and the audit
        /// codes follow the same pattern as UpdateClinicalSystemNewPt.
        /// </summary>
        public Result<string> UpdateClinicalSystemFileSummary(string NHS, string PID, PelsaRoClinData PelsaRoClinData, [Optional] int CallType)
        {
            var patientId = GetPatientId(NHS, PID);
            var result = cliniko.CreateFileSummary(patientId, PelsaRoClinData).GetAwaiter().GetResult();
            if (!result.Success)
            {
                Audit?.Add(Audit.Code.FAILURE_LOADING_USER_SETTINGS, $"Failure:Cliniko.CreateFileSummary - {result.ErrorMessage}");
                return new Result<string> { Success = false, ErrorMessage = result.ErrorMessage, ResultCode = Audit.Code.FAILURE_LOADING_USER_SETTINGS };
            }

            Audit?.Add(Audit.Code.UPDATE_OPTBPLIB_SETTINGS, "Success:Cliniko.CreateFileSummary");
            return new Result<string> { Success = true, Data = result.Data, ResultCode = Audit.Code.UPDATE_OPTBPLIB_SETTINGS };
        }

        /// <summary>
        /// PID is passed straight to the client as the Cliniko patient id, and the body is read as
        /// a single patient object. Failures, including parse failures, are logged or returned
        /// under UPDATE_CLINICALSYSTEM_FILESUMMARY.
        /// </summary>
        public Result<Pt> GetCurrentDemographics(string PID)
        {
            var patient = cliniko.GetPatient(PID).GetAwaiter().GetResult();
            if (!patient.Success)
            {
                Audit?.Add(Audit.Code.UPDATE_CLINICALSYSTEM_FILESUMMARY, $"Failure:Cliniko.GetPatient - {patient.ErrorMessage}");
                return new Result<Pt> { Success = false, ErrorMessage = patient.ErrorMessage, ResultCode = Audit.Code.UPDATE_CLINICALSYSTEM_FILESUMMARY };
            }

            try
            {
                // JObject.Parse throws when the body is a JSON array or invalid, and the catch
                // turns that into a failed Result.
                var demographics = new PtUser(JObject.Parse(patient.Data));
                Audit?.Add(Audit.Code.PATIENT_DEMOGRAPHICS_RETRIEVED, "Success:Cliniko.GetPatient");
                return new Result<Pt> { Success = true, Data = demographics, ResultCode = Audit.Code.PATIENT_DEMOGRAPHICS_RETRIEVED };
            }
            catch (Exception e)
            {
                return new Result<Pt> { Success = false, ErrorMessage = e.Message, ResultCode = Audit.Code.UPDATE_CLINICALSYSTEM_FILESUMMARY };
            }
        }

        /// <summary>
        /// Delegates directly, so the email is simply the EmailAddress of the same demographics
        /// record.
        /// </summary>
        public Result<Pt> GetCurrentDemographicsEmail(string PID)
        {
            return GetCurrentDemographics(PID);
        }

        /// <summary>
        /// Fetches at most 10 pages of the patient's treatment notes, starting at page 1. On each
        /// page it takes the first note that passes IsPelsaRoTreatmentNote, so the result follows
        /// the order in which the notes come back.
        /// </summary>
        public Result<string> GetPelsaRoClinData(string PID)
        {
            try
            {
                for (var page = 1; page <= 10; page++)
                {
                    var notes = cliniko.GetTreatmentNotes(PID, page).GetAwaiter().GetResult();
                    if (!notes.Success)
                    {
                        return new Result<string> { Success = false, ErrorMessage = notes.ErrorMessage, ResultCode = Audit.Code.FAILURE_LOADING_GP_PREVIOUS_OPTDATA };
                    }

                    var json = JObject.Parse(notes.Data);
                    // Only the first matching note on a page is tried. If it formats to blank
                    // text, any later matches on that page are skipped and the search moves to the
                    // next page.
                    var latest = json["treatment_notes"]?.Children().FirstOrDefault(IsPelsaRoTreatmentNote);
                    if (latest != null)
                    {
                        var formatted = FormatTreatmentNote(latest);
                        if (!string.IsNullOrWhiteSpace(formatted))
                        {
                            return new Result<string> { Success = true, Data = formatted, ResultCode = Audit.Code.ITEM_PROCESSED_SUCCESSFULLY };
                        }
                    }

                    // Paging stops when links.next is missing or blank. Otherwise the page number
                    // simply counts up, and the next URL itself is never followed. With three
                    // pages and no match, pages 1 to 3 are fetched and the loop ends on page 3's
                    // empty link.
                    var next = json["links"]?["next"]?.ToString();
                    if (string.IsNullOrWhiteSpace(next))
                    {
                        break;
                    }
                }

                // Reached both when the pages run out and after 10 pages that all still had a next
                // link.
                return new Result<string> { Success = false, ErrorMessage = "No previous PelsaRo Data.", ResultCode = Audit.Code.GETLATESTOPTDATA_NOT_AVAILABLE };
            }
            catch (Exception e)
            {
                // Unlike the other methods, the blocking client call runs inside this try, so
                // exceptions it throws are also returned here as a failed Result.
                return new Result<string> { Success = false, ErrorMessage = e.Message, ResultCode = Audit.Code.FAILURE_LOADING_GP_PREVIOUS_OPTDATA };
            }
        }

        /// <summary>
        /// Delegates to the shared default implementation and does not call Cliniko.
        /// </summary>
        public Result<string> GetResearchRecord(string patientId) => ManagerDefaults.GetResearchRecord(patientId);

        /// <summary>
        /// Always fails without contacting Cliniko, using the same code as a failed PelsaRo data
        /// lookup.
        /// </summary>
        public Result<string> GetRxClinData(string PID)
        {
            return new Result<string> { Success = false, ErrorMessage = "Cliniko medication import is not implemented in this first version.", ResultCode = Audit.Code.FAILURE_LOADING_GP_PREVIOUS_OPTDATA };
        }

        /// <summary>
        /// Blank means null, empty or whitespace. For example, PID " " with NHS "123" gives "123",
        /// and the result may be null when NHS is null.
        /// </summary>
        private static string GetPatientId(string NHS, string PID)
        {
            return string.IsNullOrWhiteSpace(PID) ? NHS : PID;
        }

        /// <summary>
        /// A note counts as PelsaRo when its title contains "Optimise BP" or "PelsaRo" (any case), or
        /// when one of its sections is named exactly "***PelsaRo***".
        /// </summary>
        private static bool IsPelsaRoTreatmentNote(JToken note)
        {
            var title = note["title"]?.ToString() ?? string.Empty;
            if (title.IndexOf("Optimise BP", StringComparison.OrdinalIgnoreCase) >= 0 || title.IndexOf("PelsaRo", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // The whole section name must match, but case is ignored. A note without content or
            // sections yields false.
            var sections = note["content"]?["sections"];
            return sections?.Children().Any(section => string.Equals(section["name"]?.ToString(), "***PelsaRo***", StringComparison.OrdinalIgnoreCase)) ?? false;
        }

        /// <summary>
        /// Produces newline-joined text. The title comes first, then every non-blank answer from
        /// all sections in order, then the formatted date. A note titled "PelsaRo review" with
        /// answers "BP 130/80" and a blank one, and no dates, gives "PelsaRo review\nBP 130/80".
        /// </summary>
        private static string FormatTreatmentNote(JToken note)
        {
            var lines = new List<string>();

            var title = note["title"]?.ToString();
            if (!string.IsNullOrWhiteSpace(title))
            {
                lines.Add(title);
            }

            foreach (var question in GetTreatmentQuestions(note))
            {
                // A non-string answer, such as an object, becomes its JSON text. Answers
                // containing "OptimiseBP App User" in any case are dropped.
                var answer = question["answer"]?.ToString();
                if (!string.IsNullOrWhiteSpace(answer) && answer.IndexOf("OptimiseBP App User", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    lines.Add(answer);
                }
            }

            // Date priority is finalized_at, then created_at, then updated_at. The date is parsed
            // as UTC and printed like "05/Mar/2024 14:30", with a month name that depends on the
            // current culture. Json.NET has already read the value as a date, and the string cast
            // writes it back in the invariant form that the parse below expects.
            var finalized = (string?)note["finalized_at"] ?? (string?)note["created_at"] ?? (string?)note["updated_at"];
            if (DateTime.TryParse(finalized, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date))
            {
                lines.Add(date.ToString("dd/MMM/yyyy HH:mm"));
            }

            // Lines are joined with "\n" only. The filter also drops blank lines, so a note with
            // no title, answers or date yields an empty string.
            return string.Join("\n", lines.Where(line => !string.IsNullOrWhiteSpace(line)));
        }

        /// <summary>
        /// Yields questions lazily, section by section. Sections without a questions key are
        /// skipped, and a note without content.sections yields nothing.
        /// </summary>
        private static IEnumerable<JToken> GetTreatmentQuestions(JToken note)
        {
            var sections = note["content"]?["sections"];
            if (sections == null)
            {
                yield break;
            }

            foreach (var section in sections.Children())
            {
                var questions = section["questions"];
                if (questions == null)
                {
                    continue;
                }

                foreach (var question in questions.Children())
                {
                    yield return question;
                }
            }
        }
    }
}
