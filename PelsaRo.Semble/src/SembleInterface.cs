using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelsaRo.Interface;
using PelsaRo.Semble.Classes;
using PelsaRo.Utilities;
using PelsaRo.Utilities.Classes;
using PelsaRo.Utilities.Security;

namespace PelsaRo.Semble
{
    /// <summary>
    /// Static, so the values persist between calls and are shared by all Manager and
    /// SembleInterface instances; GetSettings writes them and CallSembleInterfaceAsync reads them.
    /// </summary>
    public static class ConnectionSettings
    {
        /// <summary>
        /// Sent as the x-token header on every request; it stays empty until a setting supplies a
        /// non-empty key.
        /// </summary>
        public static string APIKey = "";

        /// <summary>
        /// Follows the ClinDebug setting whenever GetSettings finds it, so it can be switched off
        /// again.
        /// </summary>
        public static bool ClinDebug = false;
        public static string tbWebServerAddress = "";
    }

    public class Manager : IManager
    {
        /// <summary>
        /// Created with a reference back to this Manager so that GetSettings can read the Settings
        /// property.
        /// </summary>
        private readonly SembleInterface semble;

        public Manager()
        {
            semble = new SembleInterface(this);
        }

        /// <summary>
        /// GetSettings indexes this on every API call, so a null Settings throws
        /// NullReferenceException before any request is sent.
        /// </summary>
        public Settings Settings { get; set; }

        public Audit Audit { get; set; }

        /// <summary>
        /// Searches for patients matching the given "first*surname" term.
        /// </summary>
        /// <returns></returns>
        public Result<List<Pt>> GetMatchedPatient(string MatchTerm)
        {
            // The term must contain "*", as in "Jane*Smith". Without it terms[1] throws
            // IndexOutOfRangeException here, outside the try, so that input throws rather than
            // returning a failed Result.
            string[] terms = MatchTerm.Split("*");


            Result<string> postResponse;
            try
            {
                // Only first name and surname are passed; Search trims the empty filters away, so
                // "Jane*Smith" becomes the search text "Jane Smith" and "*Smith" becomes "Smith".
                // Any parts after a second "*" are ignored.
                var search = semble.Search(terms[0], terms[1], "", "", "", "");
                // GetResult blocks this thread until the request completes and rethrows any
                // exception unwrapped, so the catch below sees the original exception.
                postResponse = search.GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // This path returns the failure without writing an audit entry, unlike a failed
                // search below.
                return new Result<List<Pt>> { Success = false, Data = null, ResultCode = Audit.Code.GetSembleMATCHError, ErrorMessage = ex.Message };
            }

            // A failed search answers as one, with the interface's error text.
            if (!postResponse.Success)
            {
                Audit.Add(Audit.Code.GetSembleMATCHError, $"Failure:Search({terms[0]} {terms[1]})");
                return new Result<List<Pt>> { Success = false, Data = null, ResultCode = Audit.Code.GetSembleMATCHError, ErrorMessage = postResponse.ErrorMessage ?? postResponse.Data };
            }

            // One PtUser for each patient the API returns.
            List<Pt> patients = JObject.Parse(postResponse.Data).SelectToken("data.patients.data")?.Children<JObject>()
                .Select(patient => (Pt)new PtUser(patient)).ToList() ?? new List<Pt>();


            // A search that matches nobody still reaches this point and succeeds, with an empty
            // list.
            Audit.Add(Audit.Code.SearchSemblePatientApiSuccess, $"Success:Search({terms[0]} {terms[1]})");
            return new Result<List<Pt>>
            {
                Success = true,
                Data = patients,
                ResultCode = Audit.Code.NoError,
            };
        }


        public Result<ISite> GetSiteDetails()
        {
            return new Result<ISite> { Success = false, ErrorMessage = "Not Implemented", ResultCode = Audit.Code.GetSembleSiteDetailsError };
        }

        public Result<List<SiteListClass>> GetSiteList(string PID)
        {
            return new Result<List<SiteListClass>> { Data = new List<SiteListClass>(), Success = false, ErrorMessage = "Not implemented" };
        }

        public Result<List<GP>> GetUsers(string PID)
        {
            return new Result<List<GP>> { Success = false, ErrorMessage = "Not Implemented", ResultCode = Audit.Code.NoError };
        }

        public Result<string> GetCurrentSelection(string? PID_BrowserExt = null)
        {
            return new Result<string> { Success = false, ErrorMessage = "Not Implemented", ResultCode = Audit.Code.GetSembleCurrentSelectionError };
        }


        public Result<string> UpdateClinicalSystemFileSummary(string NHS, string PID, PelsaRoClinData PelsaRoClinData, int CallType = 0)
        {
            // There is no try here, so an exception from GetSettings, such as one caused by a null
            // Settings, reaches the caller instead of becoming a failed Result.
            Result<string> postResponse = semble.CreateFileSummary(PID, PelsaRoClinData).GetAwaiter().GetResult();

            if (!postResponse.Success)
            {
                // The interface keeps its error text in Data, so that is read when ErrorMessage is
                // empty, here and in the methods below.
                Audit.Add(Audit.Code.UpdateRecordFileSummaryError, "Failure:semble.Interop.PatientAPI.UpdateRecordFileSummary - " + (postResponse.ErrorMessage ?? postResponse.Data));
                return new Result<string> { Success = false, ErrorMessage = postResponse.ErrorMessage ?? postResponse.Data, ResultCode = Audit.Code.UpdateRecordFileSummaryError, Data = null };
            }

            Audit.Add(Audit.Code.UpdateRecordFileSummarySuccess, "Success:semble.Interop.PatientAPI.UpdateRecordFileSummary");

            return new Result<string> { Success = true, Data = postResponse.ToString(), ResultCode = Audit.Code.UpdateRecordFileSummarySuccess };

        }

        public Result<string> UpdateClinicalSystemNewPt(string NHS, string PID, int targetSystolic = 0, int targetDiastolic = 0, bool leaveRecordOpen = false)
        {

            // Files the fixed enrolment record and is audited under the same codes as the file
            // summary above.
            Result<string> postResponse = semble.CreateNewPt(PID).GetAwaiter().GetResult();

            if (!postResponse.Success)
            {
                Audit.Add(Audit.Code.UpdateRecordFileSummaryError, "Failure:semble.Interop.PatientAPI.UpdateRecordFileSummary - " + (postResponse.ErrorMessage ?? postResponse.Data));
                return new Result<string> { Success = false, ErrorMessage = postResponse.ErrorMessage ?? postResponse.Data, ResultCode = Audit.Code.UpdateRecordFileSummaryError, Data = null };
            }
            Audit.Add(Audit.Code.UpdateRecordFileSummarySuccess, "Success:semble.Interop.PatientAPI.UpdateRecordFileSummary");

            return new Result<string> { Success = true, Data = postResponse.ToString(), ResultCode = Audit.Code.UpdateRecordFileSummarySuccess };
        }

        public Result<Pt> GetCurrentDemographics(string PID)
        {
            Result<string> postResponse = semble.GetCurrentDemographics(PID).GetAwaiter().GetResult();

            if (!postResponse.Success)
            {
                Audit.Add(Audit.Code.GetSembleDemographicsError, "Failure:semble.Interop.PatientAPI.GetDemographicsError - " + (postResponse.ErrorMessage ?? postResponse.Data));
                return new Result<Pt> { Success = false, ErrorMessage = postResponse.ErrorMessage ?? postResponse.Data, ResultCode = Audit.Code.GetSembleDemographicsError };
            }

            // PtUser logs its own parse problems rather than throwing, so a successful Result can
            // carry a Pt whose fields are empty.
            PtUser dem = new PtUser(postResponse.Data);

            Audit.Add(Audit.Code.GetSembleDemographicsSuccess, "Success:semble.Interop.PatientAPI.GetDemographicsSuccess");
            return new Result<Pt> { Success = true, Data = dem, ResultCode = Audit.Code.GetSembleDemographicsSuccess };


        }

        public Result<Pt> GetCurrentDemographicsEmail(string PID)
        {
            return new Result<Pt> { Success = false, ErrorMessage = "Not Implemented", ResultCode = Audit.Code.GetSembleDemographicsError };
        }


        /// <summary>
        /// Returns the latest record this app filed under the "***PelsaRo***" section, as
        /// "title\nterm\ndate". It fails if there is no such record.
        /// </summary>
        public Result<string> GetPelsaRoClinData(string PID)
        {
            try
            {
                int page = 1;
                bool hasMore = true;
                List<JToken> list = [];
                // The loop runs until a page reports hasMore false or omits it. A failed page ends
                // the whole lookup, and records from earlier pages are discarded.
                while (hasMore == true)
                {
                    Result<string> recordResult = semble.GetPatientRecord(PID, page).GetAwaiter().GetResult();
                    if (recordResult.Success == false)
                    {
                        return new Result<string>
                        {
                            Success = false,
                            ErrorMessage = recordResult.ErrorMessage ?? recordResult.Data
                        };
                    }
                    JObject recordPage = JObject.Parse(recordResult.Data);
                    JToken records = recordPage["data"]?["patient"]?["records"]?["data"];
                    // A missing pageInfo or hasMore counts as false, which stops the loop instead
                    // of requesting pages forever.
                    hasMore = recordPage["data"]?["patient"]?["records"]?["pageInfo"]?["hasMore"]?.ToObject<bool>() ?? false;

                    // Only an exact match on the section title is kept; records with no
                    // sectionTitle are skipped. If the records path is missing, tokens is null and
                    // the page adds nothing.
                    var tokens = records?.Where(r => r["sectionTitle"]?.ToString() == "***PelsaRo***");
                    if (tokens != null)
                        list.AddRange(tokens);
                    page++;
                }
                // Newest first. A record with no date sorts last through DateTime.MinValue, while
                // a date that fails to parse makes DateTime.Parse throw, and the catch below
                // returns that exception's message. FirstOrDefault gives null for an empty list.
                var latestRecord = list.OrderByDescending(r => DateTime.Parse(r["date"]?.ToString() ?? DateTime.MinValue.ToString())).FirstOrDefault();
                if (latestRecord != null)
                {
                    var title = latestRecord["title"]?.ToString() ?? string.Empty;
                    var term = latestRecord["term"]?.ToString() ?? string.Empty;
                    // FormatDate shows the date as day/abbreviated month/year and 24-hour time. A
                    // timestamp carrying an offset is shown in local time, because
                    // DateTime.TryParse converts it by default.
                    var date = FormatDate(latestRecord["date"]?.ToString() ?? string.Empty);

                    return new Result<string> { Success = true, Data = $"{title}\n{term}\n{date}" };
                }
                return new Result<string> { Success = false, ErrorMessage = "No previous PelsaRo Data." };
            }
            catch (Exception ex)
            {
                return new Result<string>
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                };
            }
        }

        public Result<string> GetResearchRecord(string patientId) => ManagerDefaults.GetResearchRecord(patientId);

        public Result<string> GetRxClinData(string PID)
        {
            return new Result<string> { Success = false, ErrorMessage = "Not implemented." };
        }

        /// <summary>
        /// Parses with the current culture. Text that will not parse gives "Invalid Date" rather
        /// than throwing, so a bad date never fails the caller.
        /// </summary>
        public static string FormatDate(string date)
        {
            if (DateTime.TryParse(date, out var dt))
                return dt.ToString("dd/MMM/yyyy HH:mm");

            return "Invalid Date";
        }


    }

    public class SembleInterface
    {
        private readonly Manager manager;
        private Result<bool> settingsLoaded = new() { Success = false, ResultCode = Audit.Code.GetSembleSettings };

        public Settings? Settings { get; set; }

        public SembleInterface(Manager manager)
        {
            this.manager = manager;
        }


        /// <summary>
        /// Copies the host Settings into ConnectionSettings. An empty or missing value leaves the
        /// earlier value in place. This runs before every HTTP call.
        /// </summary>
        private Result<bool> GetSettings()
        {
            if (manager.Settings.ContainsKey("APIKey") && !string.IsNullOrEmpty(manager.Settings["APIKey"]))
            {
                ConnectionSettings.APIKey = manager.Settings["APIKey"];
            }

            if (manager.Settings.ContainsKey("tbWebServerAddress") && !string.IsNullOrEmpty(manager.Settings["tbWebServerAddress"]))
            {
                ConnectionSettings.tbWebServerAddress = manager.Settings["tbWebServerAddress"];
            }



            // ClinDebug follows the setting whenever it is present, so it can be switched off again.
            if (manager.Settings.ContainsKey("ClinDebug"))
            {
                ConnectionSettings.ClinDebug = IsBool.TryParseBool(manager.Settings["ClinDebug"]);
            }
            settingsLoaded = new() { Success = true, ResultCode = Audit.Code.GetSembleSettings };
            return settingsLoaded;
        }

        public async Task<Result<string>> Search(string FirstName, string Surname, string Postcode, string Telephone, string Gender, string DateOfBirth)
        {            
            // Empty filters leave only trailing spaces, which Trim removes, but gaps in the middle
            // remain: ("Jane", "", "X", "", "", "") gives "Jane  X" with two spaces.
            string searchText = $"{FirstName} {Surname} {Postcode} {Telephone} {Gender} {DateOfBirth}".Trim();
            // Only id, names, dob and email are requested, so a PtUser built from a search result
            // has an empty Title and Sex.
            string query = "query findPatients($search: String, $pagination: Pagination) { patients(search: $search, pagination: $pagination) { data { id firstName lastName dob email } } }";

            // This body goes through JsonConvert, so the search text is escaped by the serializer,
            // whereas the hand-built bodies below rely on EscapeForQuery. Only the first page of
            // ten matches is requested.
            var data = new
            {
                query,
                variables = new
                {
                    search = searchText,
                    pagination = new { pageSize = 10, page = 1 }
                }
            };            

            string requestBody = JsonConvert.SerializeObject(data);
            Result<string> result = await CallSembleInterfaceAsync(requestBody);

            // Success needs both a 2xx status and a reply with no GraphQL errors array, since an
            // error can come back with a success status. On failure the raw text is left in Data
            // with no ErrorMessage, which is why Manager falls back to Data.
            if (result.Success && !IsJsonError(result.Data))
            {
                return new Result<string>
                {
                    Success = true,
                    Data = result.Data,
                    ResultCode = Audit.Code.SearchSemblePatientApiSuccess
                };
            }
            else
            {
                Log.Write(LogLevel.Error, "Search failed: " + result.Data);
                return new Result<string>
                {
                    Success = false,
                    Data = result.Data,
                    ResultCode = Audit.Code.SearchSemblePatientApiFailed
                };
            }
        }
        

        public async Task<Result<string>> GetCurrentDemographics(string PID)
        {
            // A verbatim string of hand-written JSON. EscapeForQuery makes the id a quoted GraphQL
            // string inside the JSON text, so the id abc is sent as \"abc\" and decodes to
            // patient(id: "abc").
            string graphQLQuery = @"
			{
				""query"": ""query { patient(id: " + EscapeForQuery(PID) + @") { id title status firstName lastName dob gender email } }""
			}";

            Result<string> apiResult = await CallSembleInterfaceAsync(graphQLQuery).ConfigureAwait(false);

            if (apiResult.Success && !IsJsonError(apiResult.Data))
            {
                return new Result<string>
                {
                    Success = true,
                    Data = apiResult.Data,
                    ResultCode = Audit.Code.GetSembleDemographicsSuccess
                };
            }
            else
            {
                Log.Write(LogLevel.Error, "GetCurrentDemographics failed: " + apiResult.Data);
                // The prefix nests inside the lower-level text, so Manager sees messages such as
                // "GetCurrentDemographics failed: API call failed with status code: ...".
                return new Result<string>
                {
                    Success = false,
                    Data = "GetCurrentDemographics failed: " + apiResult.Data,
                    ResultCode = Audit.Code.GetSembleDemographicsError
                };
            }
        }


        /// <summary>
        /// Fetches one page of up to 100 records. Page numbering starts at 1, to match the loop in
        /// GetPelsaRoClinData.
        /// </summary>
        public async Task<Result<string>> GetPatientRecord(string PID, int page)
        {
            GetSettings();

            // The first part is a plain verbatim string joined to an interpolated one. In the
            // interpolated part, doubled braces become literal GraphQL braces and {page} inserts
            // the page number. pageInfo.hasMore is what the paging loop in GetPelsaRoClinData
            // reads.
            string graphQLQuery = @"
			{
				""query"": ""query { patient(id: " + EscapeForQuery(PID) + $@") {{ id title status firstName lastName dob gender email records(page: {page}, pageSize:100) {{ data {{ id deleted consultationId sectionTitle recordType doctorName term title date snomed {{ conceptId term }} observation createdAt }} pageInfo {{ page pageSize hasMore }} }} }} }}"" 
			}}";

            Result<string> apiResult = await CallSembleInterfaceAsync(graphQLQuery).ConfigureAwait(false);

            if (apiResult.Success && !IsJsonError(apiResult.Data))
            {


                // With ClinDebug on, the whole page of records is logged at Error level after
                // being passed through Crypto.EncryptGlobal.
                if (ConnectionSettings.ClinDebug)
                {
                    Log.Write(LogLevel.Error, "GetPatientRecord CLIN DEBUG: " + Crypto.EncryptGlobal(apiResult.Data));
                }

                return new Result<string>
                {
                    Success = true,
                    Data = apiResult.Data,
                    ResultCode = Audit.Code.ABService4000
                };
            }
            else
            {
                Log.Write(LogLevel.Error, "GetPatientRecord failed: " + apiResult.Data);
                return new Result<string>
                {
                    Success = false,
                    Data = "GetPatientRecord failed: " + apiResult.Data,
                    ResultCode = Audit.Code.GetSembleMedicationError
                };
            }
        }

        public async Task<Result<string>> GetPatientRecordOLD(string PID)
        {
            GetSettings();

            // Same request as GetPatientRecord, except that records are asked for with no page or
            // pageSize arguments.
            string graphQLQuery = @"
			{
				""query"": ""query { patient(id: " + EscapeForQuery(PID) + @") { id title status firstName lastName dob gender email records { data { id deleted consultationId sectionTitle recordType doctorName term title date snomed { conceptId term } observation createdAt }     pageInfo { page pageSize hasMore }} } }""
			}";

            Result<string> apiResult = await CallSembleInterfaceAsync(graphQLQuery).ConfigureAwait(false);

            if (apiResult.Success && !IsJsonError(apiResult.Data))
            {


                if (ConnectionSettings.ClinDebug)
                {
                    Log.Write(LogLevel.Error, "GetPatientRecord CLIN DEBUG: " + Crypto.EncryptGlobal(apiResult.Data));
                }

                return new Result<string>
                {
                    Success = true,
                    Data = apiResult.Data,
                    ResultCode = Audit.Code.ABService4000
                };
            }
            else
            {
                Log.Write(LogLevel.Error, "GetPatientRecord failed: " + apiResult.Data);
                return new Result<string>
                {
                    Success = false,
                    Data = "GetPatientRecord failed: " + apiResult.Data,
                    ResultCode = Audit.Code.GetSembleMedicationError
                };
            }
        }

        public string GetPracticeData()
        {
            return "";
        }

        /// <summary>
        /// Files the fixed enrolment record. Its section title must stay "***PelsaRo***" so that
        /// GetPelsaRoClinData can find it.
        /// </summary>
        public async Task<Result<string>> CreateNewPt(string PID)
        {
            // These fixed texts are placed between quotes without escaping, which holds only while
            // they contain no quote or backslash. Text that might contain either must go through
            // EscapeForQuery, as in CreateFileSummary.
            string PelsaRoSection = "***PelsaRo***";
            string PelsaRoResult = "OptimiseBP App User";
            string PelsaRoAction = "Telehealth hypertension monitoring";

            // In this verbatim string \"" yields \" in the JSON, which decodes to a plain quote
            // around each text in the GraphQL mutation.
            string PelsaRoMutation = $@"
			{{
				""query"": ""mutation {{ createFreeTextRecord(recordData: {{ patientId: {EscapeForQuery(PID)}, sectionTitle: \""{PelsaRoSection}\"", question: \""{PelsaRoAction}\"", answer: \""{PelsaRoResult}\"" }}) {{ data {{ id patientId consultationId sectionTitle question answer createdAt updatedAt }} error }} }}""
			}}";

            Result<string> apiResult = await CallSembleInterfaceAsync(PelsaRoMutation).ConfigureAwait(false);

            if (apiResult.Success && !IsJsonError(apiResult.Data))
            {
                return new Result<string>
                {
                    Success = true,
                    Data = apiResult.Data,
                    ResultCode = Audit.Code.UpdateRecordFileSummarySuccess
                };
            }
            else
            {
                Log.Write(LogLevel.Error, "CreateNewPt failed: " + apiResult.Data);
                return new Result<string>
                {
                    Success = false,
                    Data = "CreateNewPt failed: " + apiResult.Data,
                    ResultCode = Audit.Code.UpdateRecordFileSummaryError
                };
            }
        }

        public async Task<Result<string>> CreateFileSummary(string PID, PelsaRoClinData PelsaRoClinData, int CallType = 0)
        {
            string PelsaRoSection = "***PelsaRo***";
            // The medication becomes the record's answer and the BP text its question. Both are
            // escaped, so quotes or line breaks in them stay inside their string literals, and a
            // null value becomes an empty string.
            string PelsaRoResult = PelsaRoClinData.CurrentTitratingMedication;
            string PelsaRoAction = PelsaRoClinData.BPFullText;

            string PelsaRoMutation = $@"
				{{
					""query"": ""mutation {{ createFreeTextRecord(recordData: {{ patientId: {EscapeForQuery(PID)}, sectionTitle: \""{PelsaRoSection}\"", question: {EscapeForQuery(PelsaRoAction)}, answer: {EscapeForQuery(PelsaRoResult)} }}) {{ data {{ id patientId consultationId sectionTitle question answer createdAt updatedAt }} error }} }}""
				}}";

            Result<string> apiResult = await CallSembleInterfaceAsync(PelsaRoMutation).ConfigureAwait(false);

            if (apiResult.Success && !IsJsonError(apiResult.Data))
            {
                return new Result<string>
                {
                    Success = true,
                    Data = apiResult.Data,
                    ResultCode = Audit.Code.UpdateRecordFileSummarySuccess
                };
            }
            else
            {
                Log.Write(LogLevel.Error, "CreateFileSummary failed: " + apiResult.Data);
                return new Result<string>
                {
                    Success = false,
                    Data = "CreateFileSummary failed: " + apiResult.Data,
                    ResultCode = Audit.Code.UpdateRecordFileSummaryError
                };
            }
        }

        public string GetCurrentSelection()
        {
            return "";
        }

        /// <summary>
        /// Turns a value into a GraphQL string literal that can be placed inside the JSON "query" string.
        /// </summary>
        private static string EscapeForQuery(string? value)
        {
            // Two rounds of escaping. The value abc becomes the GraphQL literal "abc", then the
            // JSON string "\"abc\"", and Substring strips the outer quotes to leave \"abc\" for
            // placing inside the JSON query string. A null value ends up as \"\".
            string literal = JsonConvert.ToString(value ?? string.Empty);
            string escaped = JsonConvert.ToString(literal);
            return escaped.Substring(1, escaped.Length - 2);
        }
        
        private async Task<Result<string>> CallSembleInterfaceAsync(string graphQLMutation)
        {
            // This runs outside the try, so an exception from GetSettings reaches the caller
            // rather than becoming a failed Result.
            GetSettings();

            string responseContent = "";
            try
            {
                var baseAddress = "https://" + ConnectionSettings.tbWebServerAddress;

                // Each call creates its own client and disposes of it when the using block ends.
                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Add("x-token", ConnectionSettings.APIKey);
                    // The request below uses an absolute RequestUri, so this base address does not
                    // affect where it is sent.
                    client.BaseAddress = new Uri(baseAddress);

                    var request = new HttpRequestMessage()
                    {
                        Method = HttpMethod.Post,
                        RequestUri = new Uri(baseAddress + "/graphql"),
                        Content = new StringContent(graphQLMutation, Encoding.UTF8, "application/json"),
                    };

                    var response = await client.SendAsync(request).ConfigureAwait(false);
                    // The body is read before the status is checked, so failed calls still carry
                    // the server's text.
                    responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);


                    // Only the HTTP status is judged here; GraphQL errors inside a success reply
                    // are left for the callers' IsJsonError check.
                    if (response.IsSuccessStatusCode)
                    {
                        Log.Write(LogLevel.Information, "API call succeeded.");
                        return new Result<string> { Success = true, Data = responseContent, ResultCode = Audit.Code.JobRunnerApiSuccess };
                    }
                    else
                    {
                        Log.Write(LogLevel.Error, $"API call failed with status code: {response.StatusCode}, response: {responseContent}");
                        return new Result<string> { Success = false, Data = $"API call failed with status code: {response.StatusCode}, response: {responseContent}", ResultCode = Audit.Code.JobRunnerApiStatusError };
                    }
                }
            }
            catch (Exception ex)
            {
                // responseContent is still empty unless the exception happened after the body was
                // read, as it will be for a bad address or a network error.
                Log.Write(LogLevel.Error, "API call failed with exception: " + ex.Message + ", response: " + responseContent);
                return new Result<string> { Success = false, Data = "API call failed with exception: " + ex.Message + ", response content: " + responseContent, ResultCode = Audit.Code.JobRunnerApiConnectionError };
            }
        }

        /// <summary>
        /// Returns true for any text that is not a JSON object, null text included, and for a
        /// non-empty errors array. It returns false otherwise, even when data is missing or null:
        /// {"errors":[{"message":"x"}]} gives true, {"errors":[]} gives false and "Bad gateway"
        /// gives true.
        /// </summary>
        private static bool IsJsonError(string text)
        {
            try
            {
                JObject jsonObject = JObject.Parse(text);
                // The whole response includes patient data, so it is written to the console
                // encrypted, as the logs are.
                Console.WriteLine("Outer JSON: " + Crypto.EncryptGlobal(jsonObject.ToString()));

                JToken errors = jsonObject.SelectToken("errors");
                JToken data = jsonObject.SelectToken("data");

                Console.WriteLine($"Errors: {Crypto.EncryptGlobal(errors?.ToString() ?? string.Empty)}");
                Console.WriteLine($"Data: {Crypto.EncryptGlobal(data?.ToString() ?? string.Empty)}");

                if (errors != null && errors.Type == JTokenType.Array && errors.HasValues)
                {
                    return true;
                }
            }
            catch (JsonReaderException)
            {
                return true;
            }
            catch (Exception)
            {
                return true;
            }
            return false;
        }
    }

}
