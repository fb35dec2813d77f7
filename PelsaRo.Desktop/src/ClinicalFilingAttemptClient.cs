/*
 * Posts a clinical filing attempt to the clinician API through WebAPI.TryAPI on a thread-pool
 * thread and wraps the reply in a Result<JObject>. A transport failure, an "error" field in the
 * reply or any exception makes Success false.
 */
using Newtonsoft.Json.Linq;
using PelsaRo.Utilities.Classes;

namespace PelsaRo.Desktop
{
    internal static class ClinicalFilingAttemptClient
    {
        public static async Task<Result<JObject>> SendAsync(object payload)
        {
            try
            {
                var result = await Task.Run(() => WebAPI.TryAPI("api/clinician/patient/ClinicalFilingAttempt", PelsaRo.Utilities.APIType.PostData, payload, new Progress<int>()));
                if (!result.Success) return new Result<JObject> { Success = false, ErrorMessage = result.ErrorMessage ?? "Unable to update filing history in Core." };

                // Null response data is parsed as an empty object, which counts as success. When
                // "error" is present, Success is false but the parsed JSON still comes back in
                // Data.
                var json = JObject.Parse(result.Data ?? "{}");
                var error = json.Value<string>("error");
                return new Result<JObject>
                {
                    Success = string.IsNullOrWhiteSpace(error),
                    Data = json,
                    ErrorMessage = error
                };
            }
            catch (Exception)
            {
                return new Result<JObject> { Success = false, ErrorMessage = "Unable to update filing history in Core. Refresh before continuing." };
            }
        }
    }
}
