/*
 * Wraps calls to the Cliniko REST API for patients, businesses, practitioners and treatment notes,
 * and hands back the raw JSON body inside a Result<string>. Each public method builds a relative
 * path, with a query string from BuildListPath when it lists records, plus an optional payload,
 * and passes it to SendAsync. SendAsync first runs LoadSettings, which re-reads the manager's
 * settings and derives the base address. It then sends the request with Basic authentication and
 * maps the outcome to a result code. The key, user agent, debug flag and base address fields are
 * written only by LoadSettings, so they always reflect the settings read on the latest call.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using PelsaRo.Utilities;
using static PelsaRo.Utilities.Audit;
using PelsaRo.Utilities.Classes;

namespace PelsaRo.Cliniko
{
    public class ClinikoInterface
    {
        private const string DefaultShard = "au1";
        private const string DefaultUserAgent = "SolneTo (support@pelsaro.com)";

        private readonly Manager manager;
        private bool clinDebug;
        private string apiKey = string.Empty;
        private string baseApiAddress = string.Empty;
        private string userAgent = DefaultUserAgent;

        public ClinikoInterface(Manager manager)
        {
            this.manager = manager;
        }

        public Task<Result<string>> GetPatient(string patientId)
        {
            // The id is escaped so that characters such as '/' or '?' stay inside this path
            // segment and cannot change the route.
            return SendAsync(HttpMethod.Get, $"patients/{Uri.EscapeDataString(patientId)}");
        }

        public Task<Result<string>> SearchPatients(string? firstName, string? lastName)
        {
            // When both names are blank the list stays empty, so the call returns the first 10
            // patients in sort order without any filter.
            var filters = new List<string>();
            if (!string.IsNullOrWhiteSpace(firstName))
            {
                filters.Add($"first_name:~{firstName.Trim()}");
            }

            if (!string.IsNullOrWhiteSpace(lastName))
            {
                filters.Add($"last_name:~{lastName.Trim()}");
            }

            return SendAsync(HttpMethod.Get, BuildListPath("patients", filters, "last_name,first_name", 1, 10));
        }

        public Task<Result<string>> GetBusinesses()
        {
            return SendAsync(HttpMethod.Get, BuildListPath("businesses", new List<string>(), "name", 1, 100));
        }

        public Task<Result<string>> GetPractitioners()
        {
            // Only practitioners matching the active:=true filter are requested, up to 100 on a
            // single page.
            return SendAsync(HttpMethod.Get, BuildListPath("practitioners", new List<string> { "active:=true" }, "last_name,first_name", 1, 100));
        }

        public Task<Result<string>> GetTreatmentNotes(string patientId, int page)
        {
            var path = $"patients/{Uri.EscapeDataString(patientId)}/treatment_notes";
            // The caller picks the page, and created_at:desc puts the newest notes first, 100 to a
            // page.
            return SendAsync(HttpMethod.Get, BuildListPath(path, new List<string>(), "created_at:desc", page, 100));
        }

        public Task<Result<string>> CreateNewPatientNote(string patientId)
        {
            return CreatePelsaRoTreatmentNote(
                patientId,
                "SolneTo registration",
                new List<ClinikoTreatmentQuestion>
                {
                    new("Telehealth hypertension monitoring", "SolneTo App User")
                });
        }

        public Task<Result<string>> CreateFileSummary(string patientId, PelsaRoClinData? pelsaRoClinData)
        {
            var questions = new List<ClinikoTreatmentQuestion>
            {
                new("Blood pressure summary", pelsaRoClinData?.BPFullText ?? string.Empty),
                new("Current titrating medication", pelsaRoClinData?.CurrentTitratingMedication ?? string.Empty)
            };

            return CreatePelsaRoTreatmentNote(patientId, "SolneTo summary", questions);
        }

        private Task<Result<string>> CreatePelsaRoTreatmentNote(string patientId, string title, List<ClinikoTreatmentQuestion> questions)
        {
            // The dictionary is serialized by Newtonsoft, so the anonymous content object becomes
            // nested JSON with one section that holds every question.
            var payload = new Dictionary<string, object?>
            {
                ["patient_id"] = patientId,
                ["title"] = title,
                ["draft"] = false,
                ["content"] = new
                {
                    sections = new[]
                    {
                        new
                        {
                            name = "***PelsaRo***",
                            description = "SolneTo",
                            questions
                        }
                    }
                }
            };

            var templateId = GetSetting("TreatmentNoteTemplateID");
            // The template id is added to the payload only when it is configured, so a blank
            // setting leaves the key out of the JSON entirely.
            if (!string.IsNullOrWhiteSpace(templateId))
            {
                payload["treatment_note_template_id"] = templateId;
            }

            return SendAsync(HttpMethod.Post, "treatment_notes", payload);
        }

        private async Task<Result<string>> SendAsync(HttpMethod method, string path, object? payload = null)
        {
            LoadSettings();

            // Without a key the method returns a configuration error code and never opens a
            // connection.
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return new Result<string>
                {
                    Success = false,
                    ErrorMessage = "No Cliniko API key configured.",
                    ResultCode = Code.PELSARO_ERROR_9020_SERVER_CONFIG_ERROR
                };
            }

            var responseContent = string.Empty;
            try
            {

                using HttpClient client = new HttpClient();

                // The base address ends in "/v1/", so a relative path like "patients/5" resolves
                // beneath v1 instead of replacing that segment.
                client.BaseAddress = new Uri(baseApiAddress);
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // Basic credentials are the key followed by a colon and an empty password, then
                // Base64-encoded.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                    "Basic",
                    System.Convert.ToBase64String(Encoding.ASCII.GetBytes($"{apiKey}:")));
                client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);

                using var request = new HttpRequestMessage(method, path);
                if (payload != null)
                {
                    request.Content = new StringContent(
                        JsonConvert.SerializeObject(payload),
                        Encoding.UTF8,
                        "application/json");
                }

                var response = await client.SendAsync(request).ConfigureAwait(false);
                responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    // The body passes through Crypto.EncryptGlobal before it is written to the
                    // log.
                    if (clinDebug)
                    {
                        Log.Write(Microsoft.Extensions.Logging.LogLevel.Error, "DEBUG Cliniko Interface Data Return:" + Utilities.Security.Crypto.EncryptGlobal(responseContent));
                    }
                    return new Result<string>
                    {
                        Success = true,
                        Data = responseContent,
                        ResultCode = Code.PELSARO_ERROR_9000_GENERAL_SUCCESS,
                        StatusCode = response.StatusCode
                    };
                }

                // A non-success status still returns the body and status code, so callers can
                // inspect the API's error text.
                return new Result<string>
                {
                    Success = false,
                    Data = responseContent,
                    ErrorMessage = $"Cliniko API call failed with status code: {response.StatusCode}, response: {responseContent}",
                    ResultCode = Code.PELSARO_ERROR_9016_API_CALL_ERROR,
                    StatusCode = response.StatusCode
                };
            }
            catch (Exception ex)
            {
                Log.Write(Microsoft.Extensions.Logging.LogLevel.Error, $"Cliniko API call failed with exception: {ex.Message}, response: {responseContent}");
                // StatusCode is left unset here, and Data holds whatever body was read before the
                // exception, which is empty if the failure came earlier.
                return new Result<string>
                {
                    Success = false,
                    Data = responseContent,
                    ErrorMessage = ex.Message,
                    ResultCode = Code.PELSARO_ERROR_9016_API_CALL_ERROR
                };
            }
        }

        /// <summary>
        /// This runs on every request, so a change to the settings takes effect on the next call
        /// without rebuilding the object.
        /// </summary>
        private void LoadSettings()
        {
            apiKey = GetSetting("APIKey") ?? string.Empty;
            // A missing or blank UserAgent setting gives null or whitespace, which the check below
            // replaces with the default.
            userAgent = GetSetting("UserAgent");
            if (string.IsNullOrWhiteSpace(userAgent))
            {
                userAgent = DefaultUserAgent;
            }
            clinDebug = IsBool.TryParseBool(GetSetting("ClinDebug"));

            var configuredBaseAddress = GetSetting("tbWebServerAddress");
            baseApiAddress = BuildBaseApiAddress(configuredBaseAddress, apiKey);
        }

        private string? GetSetting(string key)
        {
            // A missing settings dictionary and a missing key are treated the same way and both
            // yield null.
            if (manager.Settings == null || !manager.Settings.ContainsKey(key))
            {
                return null;
            }

            return manager.Settings[key];
        }

        private static string BuildBaseApiAddress(string? configuredBaseAddress, string apiKey)
        {
            if (!string.IsNullOrWhiteSpace(configuredBaseAddress))
            {
                var normalized = configuredBaseAddress.Trim().TrimEnd('/');
                if (!normalized.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    normalized = $"https://{normalized}";
                }

                if (!normalized.EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
                {
                    normalized += "/v1";
                }

                return $"{normalized}/";
            }

            return $"https://api.{GetShard(apiKey)}.cliniko.com/v1/";
        }

        /// <summary>
        /// Takes the text after the key's last '-'. For "abc-UK1" that is "UK1", which matches two
        /// word characters followed by one or two digits, so "uk1" is returned. "abc-", "abc" and
        /// "abc-xyz" all fall back to the default shard.
        /// </summary>
        private static string GetShard(string apiKey)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                return DefaultShard;
            }

            var shardIndex = apiKey.LastIndexOf('-');
            if (shardIndex < 0 || shardIndex == apiKey.Length - 1)
            {
                return DefaultShard;
            }

            var shard = apiKey.Substring(shardIndex + 1);
            if (!System.Text.RegularExpressions.Regex.IsMatch(shard, @"^\w{2}\d{1,2}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                return DefaultShard;
            }

            return shard.ToLowerInvariant();
        }

        /// <summary>
        /// Example: "patients" with filter "first_name:~Ann", sort "last_name,first_name", page 1
        /// and perPage 10 gives
        /// "patients?page=1&amp;per_page=10&amp;sort=last_name%2Cfirst_name&amp;q%5B%5D=first_name%3A~Ann".
        /// Each filter becomes its own repeated q[] parameter, and blank filters are skipped.
        /// </summary>
        private string BuildListPath(string path, IEnumerable<string> filters, string sort, int page, int perPage)
        {
            var queryParts = new List<string>
            {
                $"page={page}",
                $"per_page={perPage}"
            };

            if (!string.IsNullOrWhiteSpace(sort))
            {
                queryParts.Add($"sort={Uri.EscapeDataString(sort)}");
            }

            foreach (var filter in filters)
            {
                if (!string.IsNullOrWhiteSpace(filter))
                {
                    queryParts.Add($"{Uri.EscapeDataString("q[]")}={Uri.EscapeDataString(filter)}");
                }
            }

            return $"{path}?{string.Join("&", queryParts)}";
        }

        /// <summary>
        /// The lowercase property names are serialized as-is, so each question appears in the JSON
        /// as name, answer and type, with type always "text".
        /// </summary>
        private class ClinikoTreatmentQuestion
        {
            public ClinikoTreatmentQuestion(string name, string answer)
            {
                this.name = name;
                this.answer = answer;
                this.type = "text";
            }

            public string name { get; }
            public string answer { get; }
            public string type { get; }
        }
    }
}
