/*
 * Sends the desktop app's requests to the server API under an OIDC login and recovers when
 * authentication fails. TryAPI sends each request through SwitchAPIType to CallApiGet or
 * CallApiPost. On a 401 or 403 it calls Refresh to swap the refresh token for new tokens, and if
 * that still fails it runs an interactive Login before trying once more; TryAPIFile does the same
 * for a multipart upload. Tokens are shared static state: SaveTokens writes them to
 * NotificationIcon and, encrypted, into Settings, and ReadTokens copies them into private fields
 * before each request, so a retry sends the refreshed access token. After a login, Login rebuilds
 * clinician and practice context from the server, setting an AsyncLocal flag so those syncs cannot
 * start a nested login. Each HTTP handler here checks the server certificate through PinPublicKey.
 */
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;
using Duende.IdentityModel.OidcClient.Results;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelsaRo.Utilities;
using PelsaRo.Utilities.Classes;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Code = PelsaRo.Utilities.Audit.Code;

namespace PelsaRo.Desktop
{
    /// <summary>
    /// Every member is static, so the OIDC client, the tokens, the last response body and the
    /// preferences are shared by the whole process and by any calls running at the same time.
    /// </summary>
    public class WebAPI
    {
        /// <summary>
        /// Passed to the OIDC client as its client id through _clientid.
        /// </summary>
        public const string DesktopClientId = "desktopClient";
        /// <summary>
        /// Name of the header that ApplySelectedPracticeHeader adds to each request, carrying the
        /// selected practice's id.
        /// </summary>
        private const string SelectedPracticeHeader = "X-Selected-Practice-Id";

        /// <summary>
        /// ApplyClinicianPreferencesResponse replaces this whole object after each successful
        /// preferences read or write. Until then it holds a default-constructed instance.
        /// </summary>
        public static ClinicianPreferences CurrentClinicianPreferences { get; private set; } = new ClinicianPreferences();
        /// <summary>
        /// Set to the current UTC time by each successful GET, POST or file upload.
        /// DateTime.MinValue means no call has succeeded in this process yet.
        /// </summary>
        public static DateTime LastSuccessfulApiCallUtc { get; private set; } = DateTime.MinValue;
        /// <summary>
        /// Created on first use by initClient and kept for the rest of the process.
        /// </summary>
        private static OidcClient _oidcClient;
        //***API info***
        private static string _authority = Settings.Current.ServerAuth.URL;
        /// <summary>
        /// Read once, when the type is first initialised, so later changes to Settings are not
        /// seen. CallApiGet joins it to paths such as api/clinician/demographic, which have no
        /// leading slash, by plain string concatenation, so this value must end with a slash for
        /// the two to join.
        /// </summary>
        private static string _baseAPIaddress = Settings.Current.ServerAPI.URL;
        /// <summary>
        /// Loopback address and fixed port where the system browser hands the authorization
        /// response back to the OIDC client during Login.
        /// </summary>
        private static string redirectUri = "http://127.0.0.1:53508/callback";
        /// <summary>
        /// Same value as DesktopClientId, held in a field for the options built in initClient.
        /// </summary>
        private static string _clientid = DesktopClientId;
        /// <summary>
        /// The offline_access scope is what lets the identity server return the refresh token that
        /// Refresh later spends.
        /// </summary>
        private static string _scope = "openid profile api offline_access";
        
        /// <summary>
        /// Body of the most recent successful response. Every successful GET, POST or upload
        /// overwrites it, whichever caller made the call.
        /// </summary>
        public static string WebAPI_Data { get; set; }
        /// <summary>
        /// Set to true by the first successful call. Nothing in this class sets it back to false.
        /// </summary>
        public static bool API_Success = false;
        /// <summary>
        /// Copy of NotificationIcon.OptBPT taken by ReadTokens. It is sent as the bearer token and,
        /// in GetOIDCUserInfoAsync, to the userinfo endpoint.
        /// </summary>
        private static string? OptBPT;
        /// <summary>
        /// Copy of NotificationIcon.OptBPR. Refresh sends it to the token endpoint and gives up at
        /// once when it is empty.
        /// </summary>
        private static string? OptBPR;
        /// <summary>
        /// Copy of NotificationIcon.OptBPC. PinPublicKey compares it with the server certificate's
        /// public key string, and when it is empty only standard certificate validation is used.
        /// </summary>
        private static string? OptBPC;
        /// <summary>
        /// Copy of NotificationIcon.OptBPU, which SaveTokens fills with the identity token.
        /// </summary>
        private static string? OptBPU;
        
        /// <summary>
        /// Builds the OidcClient on the first call only. Later calls return at once, so changes to
        /// the authority, scope or redirect after that point take no effect until the process
        /// restarts.
        /// </summary>
        private static void initClient ()
        {
            if (_oidcClient != null) { return; }

            // The browser field is declared at the end of the class, but it is only read here at
            // call time, after static initialisation has finished, so it is already set.
            OidcClientOptions options = new OidcClientOptions
            {
                Authority = _authority,
                ClientId = _clientid,
                RedirectUri = redirectUri, 
                Scope = _scope,
                FilterClaims = false, // FALSE returns full list of claims from login, TRUE returnes filtered (shortened) claims list
                Browser = browser,   //default SystemBrowser is used
                ClientSecret = "YOUR_CLIENT_SECRET"
            };
            // From here on Login, Refresh and GetOIDCUserInfoAsync all use this one instance.
            _oidcClient = new OidcClient(options);
        }

        /// <summary>
        /// Makes up to three attempts: a plain request, a retry after a token refresh, and a retry
        /// after an interactive login. Example: with an expired access token and a valid refresh
        /// token, the first GET gets 401, progress goes to 40, Refresh succeeds, progress goes to
        /// 80, the retry succeeds and progress ends at 100. If the refreshed retry still gets 401,
        /// progress drops from 80 to 50 before Login. Exceptions thrown while a request is being
        /// sent are not caught here and reach the caller.
        /// </summary>
        public static async Task< Utilities.Classes.Result<string>> TryAPI(string API_Function, APIType APIType, object? body, IProgress<int> progress)
        {
            // progress is used before any request is made, so callers must pass a non-null
            // instance, as CallGetAPI and the sync methods do with a new Progress<int>.
            progress.Report(30);
            //try 1

            //SWITCH TO API REQ TYPE
            Utilities.Classes.Result<string> Result = await SwitchAPIType(API_Function, APIType, body);

            // A first-try success is wrapped again with ResultCode API_Success, keeping Data and
            // StatusCode; any ErrorMessage is not copied.
            if (Result.Success)
            {
                progress.Report(100);
                return new Utilities.Classes.Result<string> { Success = true, Data = Result.Data, ResultCode = Utilities.Audit.Code.API_Success, StatusCode = Result.StatusCode };
            }

            // From here on the first attempt has failed. Only a 401 or 403 status leads to a
            // refresh; any other failure falls through to the final else and is returned
            // unchanged.
            progress.Report(40);
            //try 2
            bool AuthenticationFailure = IsAuthenticationError(Result);

                                    
            // When Refresh fails, Result keeps the first response, so the check below still sees
            // the same 401 or 403 and moves on to login.
            if (AuthenticationFailure)
            {
                //REFRESH TOKEN
                Utilities.Classes.Result<string> RefreshResult = await Refresh();

                if (RefreshResult.Success)
                {
                    progress.Report(80);
                    //SWITCH API REQ TYPE
                    Log.Write(LogLevel.Trace, "Refresh Auth Token.");
                    // ReadTokens inside the request method picks up the tokens that SaveTokens
                    // just stored in NotificationIcon.
                    Result = await SwitchAPIType(API_Function, APIType, body);
                }

                // Checked again so that a retry that now fails with a different status, for
                // example 500, goes to the final else and does not open a browser login.
                AuthenticationFailure = IsAuthenticationError(Result);
            }


            if (Result.Success)
            {                
                progress.Report(100);
                return new Utilities.Classes.Result<string> { Success = true, Data = Result.Data, ResultCode = Utilities.Audit.Code.API_Success, StatusCode = Result.StatusCode };
            }
            else if (AuthenticationFailure)
            {                
                //i.e not yet authenticated,
                //OR consent has been revoked
                
                if (APIType == APIType.NotifyCount)
                {
                    // Notification count requests never start an interactive login. They fail
                    // quietly with Unauthorized, and unlike the branch below they carry no
                    // StatusCode.
                    Log.Write(LogLevel.Error, "Authentication Failure on Notification Count Update.");
                    return new Utilities.Classes.Result<string> { Success = false, Data = null, ErrorMessage = "Not authenticated", ResultCode = Code.Unauthorized };
                }
                // True only for calls made from Login's own sync steps. Returning here stops a
                // second login from starting while the first one is still finishing.
                if (InLoginSync.Value)
                {
                    return new Utilities.Classes.Result<string> { Success = false, Data = null, ErrorMessage = "Not authenticated", ResultCode = Code.Unauthorized, StatusCode = Result.StatusCode };
                }

                //LOGIN TO GET NEW ACCESS TOKEN
                progress.Report(50);
                // Opens the system browser and waits for the user. Login also clears practice
                // context and resyncs clinician data before this method goes on.
                Utilities.Classes.Result<bool> LoginResult = await Login();

                if (LoginResult.Success)
                {
                    progress.Report(90);
                    //BE OPTIMISTIC - TRY AGAIN                  
                    Result = await SwitchAPIType(API_Function, APIType, body); //Try 3  
                    progress.Report(100);
                    return Result;
                }
                else
                {
                    progress.Report(100);
                    // A failed login returns the login's message and code, and no HTTP status,
                    // because no request was answered.
                    return new Utilities.Classes.Result<string> { Success = false, Data = null, ErrorMessage = LoginResult.ErrorMessage, ResultCode = LoginResult.ResultCode };
                }
            }
            else
            {
                progress.Report(100);
                // Any failure that is not a 401 or 403 is returned untouched, so it keeps the
                // original ErrorMessage and StatusCode.
                return Result;
            }


        }

        /// <summary>
        /// A GET of a path whose query is part of it, through TryAPI.
        /// </summary>
        public static Task<Utilities.Classes.Result<string>> CallGetAPI(string API_Function) =>
            TryAPI(API_Function, APIType.GetData, "", new Progress<int>());

        /// <summary>
        /// Reads the catalog status first and downloads the full catalog only when it has to. That
        /// happens when the status says the local catalog is stale, when the status cannot be
        /// parsed, or when the status call fails and no server catalog is held yet. A catalog that
        /// is already current returns Success with Data true, without a download.
        /// </summary>
        public static async Task<Utilities.Classes.Result<bool>> RefreshMedicationCatalogCache(IProgress<int> progress)
        {
            Utilities.Classes.Result<string> statusResult = await TryAPI("api/medication/catalog/status", APIType.GetData, "", progress);
            if (statusResult.Success)
            {
                // The status JSON is handed to the cache before the currency check, so it is
                // stored even when the check that follows throws.
                MedicationCatalogCache.LoadCatalogStatusJson(statusResult.Data);
                try
                {
                    // Only a JsonException is caught. It is logged, and the code falls through to
                    // a full download instead of failing.
                    if (MedicationCatalogCache.IsCatalogCurrent(statusResult.Data))
                    {
                        return new Utilities.Classes.Result<bool> { Success = true, Data = true };
                    }
                }
                catch (JsonException ex)
                {
                    Log.Write(LogLevel.Warning, "Invalid medication catalog status: " + ex.Message);
                }
            }
            else
            {
                Log.Write(LogLevel.Warning, "Failed to refresh medication catalog status: " + statusResult.ErrorMessage);
                // When a server catalog is already loaded, a failed status call keeps that catalog
                // and reports the failure without trying the larger download. With no catalog
                // loaded, the download is tried anyway.
                if (MedicationCatalogCache.HasServerCatalog)
                {
                    return new Utilities.Classes.Result<bool> { Success = false, Data = false, ErrorMessage = statusResult.ErrorMessage };
                }
            }

            Utilities.Classes.Result<string> catalogResult = await TryAPI("api/medication/catalog", APIType.GetData, "", progress);
            if (!catalogResult.Success)
            {
                // Failure details from the download, including StatusCode, are copied across so
                // callers can tell an authentication failure from other errors.
                return new Utilities.Classes.Result<bool> { Success = false, Data = false, ErrorMessage = catalogResult.ErrorMessage, ResultCode = catalogResult.ResultCode, StatusCode = catalogResult.StatusCode };
            }

            // The loader's own result is returned, so Success and Data here describe the load and
            // not the earlier status check.
            Utilities.Classes.Result<bool> loadResult = MedicationCatalogCache.LoadCatalogJson(catalogResult.Data, true);
            if (!loadResult.Success)
            {
                Log.Write(LogLevel.Warning, "Failed to load medication catalog cache: " + loadResult.ErrorMessage);
            }
            return loadResult;
        }

        /// <summary>
        /// Follows the same order as TryAPI, first a refresh and then an interactive login, but
        /// with no progress reporting and no NotifyCount or InLoginSync checks. A 401 or 403 here
        /// can therefore always open the browser. The file is opened again on each attempt, because
        /// CallApiFilePost creates a new stream every time.
        /// </summary>
        public static async Task<Utilities.Classes.Result<string>> TryAPIFile(string apiFunction, string filePath, string machineGuid, string appVersion)
        {
            // ConfigureAwait(false) means what runs after each await here does not return to the
            // caller's synchronisation context.
            Utilities.Classes.Result<string> result = await CallApiFilePost(apiFunction, filePath, machineGuid, appVersion).ConfigureAwait(false);

            //Retry once if auth is stale (token expired or practice selection headers changed)
            if (IsAuthenticationError(result))
            {
                Utilities.Classes.Result<string> refreshResult = await Refresh().ConfigureAwait(false);
                if (refreshResult.Success)
                {
                    result = await CallApiFilePost(apiFunction, filePath, machineGuid, appVersion).ConfigureAwait(false);
                }
            }

            // Covers two cases: Refresh failed, so the first response is still held, or the
            // refreshed retry also got 401 or 403.
            if (IsAuthenticationError(result))
            {
                Utilities.Classes.Result<bool> loginResult = await Login().ConfigureAwait(false);
                if (loginResult.Success)
                {
                    result = await CallApiFilePost(apiFunction, filePath, machineGuid, appVersion).ConfigureAwait(false);
                }
            }

            return result;
        }

        /// <summary>
        /// Posts a multipart form with the fields MachineGuid, AppVersion and LogFile. Any
        /// exception, such as a missing file, a network error or a rejected certificate, is logged
        /// and returned as a failure with no StatusCode, so IsAuthenticationError is false and
        /// TryAPIFile does not retry it.
        /// </summary>
        private static async Task<Utilities.Classes.Result<string>> CallApiFilePost(string apiFunction, string filePath, string machineGuid, string appVersion)
        {
            try
            {
                // Must run before the handler is used, because PinPublicKey reads OptBPC and the
                // Authorization header uses OptBPT.
                ReadTokens();

                HttpClientHandler handler = new HttpClientHandler();
                // Every connection made through this handler is checked by PinPublicKey in place
                // of the default certificate check.
                handler.ServerCertificateCustomValidationCallback = PinPublicKey;

                // The file is opened with ReadWrite and Delete sharing, so a log that another
                // handle still has open for writing, or has marked for deletion, can still be read
                // and sent.
                using (HttpClient client = new HttpClient(handler))
                using (MultipartFormDataContent content = new MultipartFormDataContent())
                using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", OptBPT);
                    ApplySelectedPracticeHeader(client);
                    client.BaseAddress = new Uri(_baseAPIaddress);

                    content.Add(new StringContent(machineGuid), "MachineGuid");
                    // A null appVersion is sent as an empty field. A null machineGuid makes
                    // StringContent throw, and the catch below turns that into a failed result.
                    content.Add(new StringContent(appVersion ?? string.Empty), "AppVersion");

                    StreamContent fileContent = new StreamContent(fileStream);
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
                    // The part is named LogFile, and only the file name, not the full local path,
                    // is sent as its filename.
                    content.Add(fileContent, "LogFile", Path.GetFileName(filePath));

                    using (HttpResponseMessage response = await client.PostAsync(apiFunction, content).ConfigureAwait(false))
                    {
                        // The body is read before the status is checked, so error bodies are on
                        // hand for BuildApiErrorMessage.
                        string responseContent = await ReadResponseContentSafeAsync(response).ConfigureAwait(false);

                        if (response.IsSuccessStatusCode)
                        {
                            // A successful upload updates the same shared state as CallApiGet and
                            // CallApiPost.
                            WebAPI_Data = responseContent;
                            API_Success = true;
                            LastSuccessfulApiCallUtc = DateTime.UtcNow;
                            return new Utilities.Classes.Result<string>
                            {
                                Success = true,
                                Data = responseContent,
                                ResultCode = Code.API_Success,
                                StatusCode = response.StatusCode
                            };
                        }

                        // The error body stays in Data and the status is kept, so TryAPIFile can
                        // spot a 401 or 403 and retry.
                        return new Utilities.Classes.Result<string>
                        {
                            Success = false,
                            Data = responseContent,
                            ErrorMessage = BuildApiErrorMessage(response, responseContent),
                            ResultCode = Code.ExceptionEnd,
                            StatusCode = response.StatusCode
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // The message is logged without the stack trace, whatever the Debug setting.
                Log.Write(LogLevel.Error, "Support log upload failed: " + ex.Message);
                return new Utilities.Classes.Result<string>
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                    ResultCode = Code.ExceptionEnd
                };
            }
        }

        /// <summary>
        /// Picks the request method for each APIType. An unknown type leaves the starting result in
        /// place, a failure with no StatusCode, so TryAPI never tries a refresh for it.
        /// </summary>
        private static async Task<Utilities.Classes.Result<string>> SwitchAPIType(string API_Function, APIType APIType, object API_Post_Data)
        {
            // Default result used when no case below matches.
            Utilities.Classes.Result<string> Result = new Utilities.Classes.Result<string> { Success = false, Data = null, ResultCode = Code.ExceptionEnd };

            switch (APIType)
            {
                case APIType.PostData:
                    //API Post Data
                    Result = await CallApiPost(API_Function, API_Post_Data);
                    break;

                case APIType.GetWithParameter:
                    //API Get Data with a tailed variable such as an ID
                    Result = await CallApiGet(API_Function + API_Post_Data?.ToString(), API_Post_Data);
                    break;

                case APIType.GetData:
                    //API Get Data
                    Result = await CallApiGet(API_Function, API_Post_Data);
                    break;

                case APIType.NotifyCount:
                    //NOTIFY COUNT
                    Result = await CallApiGet(API_Function, API_Post_Data);
                    break;

                default:
                    break;
            }
            return Result;
        }

        /// <summary>
        /// Sends a GET with the body's text as JSON content. Only reading a successful response is
        /// guarded: exceptions from SendAsync, such as a network or certificate failure, are thrown
        /// to the caller.
        /// </summary>
        private static async Task<Utilities.Classes.Result<string>> CallApiGet(string API_Function, object API_Post_Data)
        {
            ReadTokens();
                        
            HttpClientHandler handler = new HttpClientHandler();
            handler.ServerCertificateCustomValidationCallback = PinPublicKey;

            using (HttpClient client = new HttpClient(handler))
            {
                NotificationIcon.Notify("Starting call to API Server.", ToolTipIcon.None);

                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", OptBPT);
                ApplySelectedPracticeHeader(client);
                client.BaseAddress = new Uri(_baseAPIaddress);

                HttpRequestMessage request = new HttpRequestMessage
                {
                    Method = HttpMethod.Get,
                    RequestUri = new Uri(_baseAPIaddress + API_Function),
                    Content = new StringContent(API_Post_Data.ToString(), Encoding.UTF8, "application/json")
                };

                // ConfigureAwait(false) lets the code after this await run off the caller's
                // context, including the NotificationIcon calls below.
                HttpResponseMessage response = await client.SendAsync(request).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    try
                    { 
                        // A read failure ends in the catch below with no StatusCode, so TryAPI
                        // treats it as a failure that is not about authentication.
                        WebAPI_Data = await response.Content.ReadAsStringAsync();
                        NotificationIcon.FormNewPtProgress = 100;
                        API_Success = true;
                        LastSuccessfulApiCallUtc = DateTime.UtcNow;

                        NotificationIcon.Notify("Successful API Transaction.", ToolTipIcon.None);
                        // With ClinDebug on, the whole response body is written to the log at
                        // Error level, encrypted by Crypto.EncryptGlobal.
                        if (Settings.Current.ClinDebug) { Log.Write(LogLevel.Error, "DEBUG WebAPI Data:" + Crypto.EncryptGlobal(WebAPI_Data)); }

                        return new Utilities.Classes.Result<string> { Success = true, Data = WebAPI_Data, ResultCode = Code.API_Success, StatusCode = response.StatusCode };
                    }
                    catch (Exception ex)
                    {
                        NotificationIcon.Notify("Exception: " + ex.Message, ToolTipIcon.None);
                        if (Settings.Current.Debug)
                        {
                            Log.Write(LogLevel.Error, "Exception:" + ex.Message + " " + ex.StackTrace);
                        } 
                        else
                        {
                            Log.Write(LogLevel.Error, "Exception:" + ex.Message);
                        }
                        // The exception text is put in Data, not ErrorMessage, so callers that
                        // read only ErrorMessage see nothing here.
                        return new Utilities.Classes.Result<string> { Success = false, Data = "CallApiGet Read Data Exception: "+ex.Message , ResultCode = Code.ExceptionEnd };
                    }
                    
                }
                else
                {
                    // Read through the guarded helper, so a failed read becomes message text and
                    // does not throw.
                    string responseContent = await ReadResponseContentSafeAsync(response);
                    NotificationIcon.Notify("Failed to get data from PelsaRo.", ToolTipIcon.None);
                    Log.Write(LogLevel.Error, "Failed to get data from PelsaRo.");
                    Log.Write(LogLevel.Error, "Status:" + response.StatusCode.ToString() + " " + response.ReasonPhrase);

                    // With Debug on, the request description, response headers and error body are
                    // joined and written to the log only in encrypted form.
                    if (Settings.Current.Debug)
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine("request message information: " + response.RequestMessage?.ToString());
                        sb.AppendLine("response message header: " + response.Content.Headers?.ToString());
                        sb.AppendLine("request content: " + responseContent);
                        string logMessage = sb.ToString();
                        string encryptedLog = Crypto.EncryptGlobal(logMessage);

                        Log.Write(LogLevel.Trace, "Encrypted Error Response");
                        Log.Write(LogLevel.Trace, encryptedLog);
                    }

                    // Data holds fixed text and the details go in ErrorMessage. StatusCode is kept
                    // so TryAPI can spot a 401 or 403.
                    return new Utilities.Classes.Result<string> { Success = false, Data = "Failed to get data from PelsaRo", ErrorMessage = BuildApiErrorMessage(response, responseContent), ResultCode = Code.ExceptionEnd, StatusCode = response.StatusCode };
                }
            }
        }

        /// <summary>
        /// Posts the body as JSON through PostAsJsonAsync, which uses web defaults, so property
        /// names are camel-cased. Unlike CallApiGet, the path here is resolved against BaseAddress.
        /// Exceptions from sending are not caught and reach TryAPI's caller.
        /// </summary>
        private static async Task<Utilities.Classes.Result<string>> CallApiPost(string API_Function, object API_Post_Data)
        {
            ReadTokens();

            HttpClientHandler handler = new HttpClientHandler();
            handler.ServerCertificateCustomValidationCallback = PinPublicKey;

            using (HttpClient client = new HttpClient(handler))
            {
                NotificationIcon.Notify("Starting call to API Server.", ToolTipIcon.None);

                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", OptBPT);
                ApplySelectedPracticeHeader(client);
                client.BaseAddress = new Uri(_baseAPIaddress);
                HttpResponseMessage response = await client.PostAsJsonAsync(API_Function, API_Post_Data);


                if (response.IsSuccessStatusCode)
                {
                    try
                    {
                        WebAPI_Data = await response.Content.ReadAsStringAsync();
                        API_Success = true;
                        LastSuccessfulApiCallUtc = DateTime.UtcNow;
                        NotificationIcon.FormNewPtProgress = 100;

                        NotificationIcon.Notify("Successful API Transaction.", ToolTipIcon.None);
                        return new Utilities.Classes.Result<string> { Success = true, Data = WebAPI_Data, ResultCode = Code.API_Success, StatusCode = response.StatusCode };
                    }
                    catch (Exception ex)
                    {
                        // The exception message is passed through Log.cleanWhiteSpace once and
                        // reused for the notification, the log and the result.
                        string exMessage = Log.cleanWhiteSpace(ex.Message);
                        NotificationIcon.Notify("Exception: " + exMessage, ToolTipIcon.None);
                        if (Settings.Current.Debug)
                        {
                            Log.Write(LogLevel.Error, "Exception:" + exMessage + " " + Log.cleanWhiteSpace(ex.StackTrace));
                        }
                        else
                        {
                            Log.Write(LogLevel.Error, "Exception:" + exMessage);
                        }
                        // As in CallApiGet, the exception text is put in Data with no StatusCode.
                        return new Utilities.Classes.Result<string> { Success = false, Data = "CallApiPost Read Data Exception: " + exMessage, ResultCode = Code.ExceptionEnd };
                    }

                }
                else
                {
                    string responseContent = await ReadResponseContentSafeAsync(response);
                    NotificationIcon.Notify("Failed to Post Data to PelsaRo.", ToolTipIcon.None);                    
                    Log.Write(LogLevel.Error, "Failed to Post data from PelsaRo.");
                    Log.Write(LogLevel.Error, "Status:" + response.StatusCode.ToString() + " " + response.ReasonPhrase);

                    if (Settings.Current.Debug)
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.AppendLine("request message information: " + response.RequestMessage?.ToString());
                        sb.AppendLine("response message header: " + response.Content.Headers?.ToString());
                        sb.AppendLine("request content: " + responseContent);
                        string logMessage = sb.ToString();
                        string encryptedLog = Crypto.EncryptGlobal(logMessage);

                        Log.Write(LogLevel.Trace, "Encrypted Error Response");
                        Log.Write(LogLevel.Trace, encryptedLog);
                    }

                    // Same failure shape as CallApiGet: fixed text in Data, details in
                    // ErrorMessage, and the status kept for retry decisions.
                    return new Utilities.Classes.Result<string> { Success = false, Data = "Failed to Post Data to PelsaRo", ErrorMessage = BuildApiErrorMessage(response, responseContent), ResultCode = Code.ExceptionEnd, StatusCode = response.StatusCode };
                }
            }
        }

        /// <summary>
        /// Never throws for a read failure. It returns an empty string when the response has no
        /// content, and a readable message when reading fails, so error paths can always build a
        /// message.
        /// </summary>
        private static async Task<string> ReadResponseContentSafeAsync(HttpResponseMessage response)
        {
            try
            {
                return response.Content != null ? await response.Content.ReadAsStringAsync().ConfigureAwait(false) : string.Empty;
            }
            catch (Exception ex)
            {
                return "Unable to read error response: " + Log.cleanWhiteSpace(ex.Message);
            }
        }

        /// <summary>
        /// Uses a message taken from the body when one is found. Otherwise it joins the request's
        /// text, the status and the reason phrase with " | ". Example: a 404 with an HTML body gets
        /// nothing from ExtractApiErrorMessage, so the result is the request's ToString() followed
        /// by " | NotFound | Not Found" when the reason phrase is "Not Found".
        /// </summary>
        private static string BuildApiErrorMessage(HttpResponseMessage response, string responseContent)
        {
            string responseMessage = ExtractApiErrorMessage(responseContent);
            if (!string.IsNullOrWhiteSpace(responseMessage))
            {
                return responseMessage;
            }

            return response.RequestMessage.ToString() + " | " + response.StatusCode.ToString() + " | " + response.ReasonPhrase;
        }

        /// <summary>
        /// Pulls a short message out of an error body. For a JSON object it takes the first string
        /// value among error, Error, description and Description; for a JSON string it takes that
        /// text; for text that is not JSON and does not start with "&lt;" it takes the trimmed
        /// text. Anything else gives an empty string. Example: {"error":5,"description":"bad
        /// input"} gives "bad input", because a number is skipped. A JSON array or number gives an
        /// empty string.
        /// </summary>
        private static string ExtractApiErrorMessage(string responseContent)
        {
            if (string.IsNullOrWhiteSpace(responseContent))
            {
                // An empty or whitespace-only body gives an empty string, so BuildApiErrorMessage
                // uses its status-line fallback.
                return string.Empty;
            }

            try
            {
                JToken token = JToken.Parse(responseContent);
                if (token is JObject obj)
                {
                    // JObject lookups match names exactly, including case, which is why both
                    // spellings of each key are tried, in this order.
                    string? error = ReadJsonString(obj, "error")
                        ?? ReadJsonString(obj, "Error")
                        ?? ReadJsonString(obj, "description")
                        ?? ReadJsonString(obj, "Description");

                    return string.IsNullOrWhiteSpace(error) ? string.Empty : Log.cleanWhiteSpace(error);
                }

                if (token is JValue value && value.Type == JTokenType.String)
                {
                    return Log.cleanWhiteSpace(value.ToString());
                }
            }
            catch (JsonException)
            {
                // Not JSON - plain text fallback.
                string trimmed = responseContent.Trim();
                // Text starting with "<", such as an HTML error page, is not used as a message, so
                // the status-line fallback is used.
                if (!trimmed.StartsWith("<", StringComparison.Ordinal))
                {
                    return Log.cleanWhiteSpace(trimmed);
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns a value only when the property exists and holds a JSON string. A missing
        /// property, a JSON null, a number or a nested object all give null, so the ?? chain moves
        /// on to the next key.
        /// </summary>
        private static string ReadJsonString(JObject obj, string propertyName)
        {
            JToken? token = obj[propertyName];
            return token is JValue value && value.Type == JTokenType.String ? value.ToString() : null;
        }

        /// <summary>
        /// Adds the practice header only when a practice id is set; with no practice selected the
        /// request goes out without it.
        /// </summary>
        private static void ApplySelectedPracticeHeader(HttpClient client)
        {
            string? selectedPracticeId = Settings.Current.CurrentPractice?.Id;
            if (string.IsNullOrWhiteSpace(selectedPracticeId))
            {
                return;
            }

            // Removing first leaves the header with a single value even if the client already
            // carries it.
            client.DefaultRequestHeaders.Remove(SelectedPracticeHeader);
            client.DefaultRequestHeaders.Add(SelectedPracticeHeader, selectedPracticeId);
        }

        /// <summary>
        /// Counts both 401 and 403, so a 403 also leads to a refresh and possibly an interactive
        /// login. A null result, or one with no StatusCode such as those built from caught
        /// exceptions, is never counted.
        /// </summary>
        private static bool IsAuthenticationError(Utilities.Classes.Result<string> result)
        {
            return result != null && (result.StatusCode == HttpStatusCode.Unauthorized || result.StatusCode == HttpStatusCode.Forbidden);
        }

        /// <summary>
        /// Checks whether the stored access token is still accepted by calling the identity
        /// provider's userinfo endpoint. It makes no refresh or login attempt, and Data is always
        /// null; only Success matters. The returned claims are written to the log at Trace level.
        /// </summary>
        public static async Task< Utilities.Classes.Result<string>> GetOIDCUserInfoAsync()
        {
            initClient();
            ReadTokens();

            if (!string.IsNullOrEmpty(OptBPT))
            {
                try
                {
                    UserInfoResult GetUserInfoAsyncResult = await _oidcClient.GetUserInfoAsync(OptBPT);
                    if (!GetUserInfoAsyncResult.IsError)
                    {
                        NotificationIcon.Notify("User already has access.", ToolTipIcon.None);                   
                        Log.Write(Microsoft.Extensions.Logging.LogLevel.Trace, "GetUserInfoAsyncResult.Claims = " + JsonConvert.SerializeObject(GetUserInfoAsyncResult.Claims));                        
                        return new Utilities.Classes.Result<string> { Success = true, Data = null, ResultCode = Code.API_Success };
                    }
                    else
                    {
                        NotificationIcon.Notify("User does not currently have access.", ToolTipIcon.None);                       
                        Log.Write(Microsoft.Extensions.Logging.LogLevel.Error, "User does not currently have access:" + GetUserInfoAsyncResult.Error);
                        return new Utilities.Classes.Result<string> { Success = false, Data = null, ErrorMessage = "User does not currently have access:" + GetUserInfoAsyncResult.Error, ResultCode = Code.ExceptionEnd };
                    }
                }
                catch (Exception ex)
                {
                    NotificationIcon.Notify("Exception:" + ex.Message, ToolTipIcon.None);
                    if (Settings.Current.Debug)
                    {
                        Log.Write(Microsoft.Extensions.Logging.LogLevel.Error, "Exception:" + ex.Message + "\r" + ex.StackTrace);
                    }
                    else
                    {
                        Log.Write(Microsoft.Extensions.Logging.LogLevel.Error, "Exception:" + ex.Message);
                    }
                    return new Utilities.Classes.Result<string> { Success = false, Data = null, ErrorMessage = "API GetUserInfoAsync Exception:" + ex.Message, ResultCode = Code.ExceptionEnd };
                }
            }
            else
            {
                // With no stored access token, the userinfo endpoint is not called at all.
                return new Utilities.Classes.Result<string> { Success = false, Data = null, ErrorMessage = "API GetUserInfoAsync - No Access Token", ResultCode = Code.ExceptionEnd };                 
            }
        }

        /// <summary>
        /// Swaps the stored refresh token for new tokens. SaveTokens skips empty values, so if the
        /// response has no new refresh token, the old one stays stored for the next refresh.
        /// </summary>
        public static async Task< Utilities.Classes.Result<string>> Refresh()
        {
            initClient();
            ReadTokens();
            
            if (!string.IsNullOrEmpty(OptBPR))
            {
                try
                {
                    // The result's IsError flag is checked below, and thrown exceptions go to the
                    // catch; both end as failed results and are never rethrown.
                    RefreshTokenResult refreshResult = await _oidcClient.RefreshTokenAsync(OptBPR);

                    //RESPONSE STATUS
                    if (!refreshResult.IsError)
                    {
                        // The token lifetime from ExpiresIn is stored as text in the expiry slot,
                        // next to the new tokens.
                        SaveTokens(refreshResult.AccessToken, refreshResult.RefreshToken, refreshResult.IdentityToken, refreshResult.ExpiresIn.ToString());                        
                        NotificationIcon.Notify("Successful API Token Refresh.", ToolTipIcon.None);
                        return new Utilities.Classes.Result<string> { Success = true, Data = null, ResultCode = Code.API_Success };
                    }
                    else
                    {
                        NotificationIcon.Notify("Failed to Refresh API Token.", ToolTipIcon.None);
                        Log.Write(LogLevel.Error, "API_Refresh_Error:" + refreshResult.Error);                      
                        return new Utilities.Classes.Result<string> { Success = false, Data = null, ErrorMessage = "API_Refresh_Error:" + refreshResult.Error, ResultCode = Code.ExceptionEnd };
                    }
                }
                catch (Exception ex)
                {
                    NotificationIcon.Notify("Exception:" + ex.Message, ToolTipIcon.None);
                    if (Settings.Current.Debug)
                    {                      
                        Log.Write(LogLevel.Error, "Exception:" + ex.Message+"\r"+ex.StackTrace);
                    }
                    else
                    {                       
                        Log.Write(LogLevel.Error, "Exception:" + ex.Message);
                    }
                    return new Utilities.Classes.Result<string> { Success = false, Data = null, ErrorMessage = "API_Refresh_Error Exception:" + ex.Message, ResultCode = Code.ExceptionEnd };
                }
            }
            else
            {
                // With no stored refresh token, TryAPI goes straight on to interactive login.
                return new Utilities.Classes.Result<string> { Success = false, Data = null, ErrorMessage = "API_Refresh_Error - No Refresh Token", ResultCode = Code.ExceptionEnd };
            }
        }

        /// <summary>
        /// Runs the interactive browser login with a 60 second browser timeout. On success it
        /// stores the tokens, clears the stored practice and clinician context, and resyncs
        /// demographics and then preferences from the server. Failures of those syncs are only
        /// logged, so the login still reports success. Every login failure shows a blocking alert
        /// before it returns.
        /// </summary>
        public static async Task< Utilities.Classes.Result<bool>> Login()
        {
            try
            {
                initClient();

                NotificationIcon.Notify("Attempting Login...", ToolTipIcon.None);
                LoginResult result = await _oidcClient.LoginAsync(new LoginRequest() { BrowserTimeout = 60 });

                if (result.IsError)
                {
                    // Shown before the tray notification and the log entry, so the user sees the
                    // alert first.
                    ShowFatalServerConnectionAlert("Login Error: " + result.Error);
                    NotificationIcon.Notify("Login Error: " + result.Error, ToolTipIcon.None);
                    Log.Write(LogLevel.Error, "API_Login_Error:" + result.Error);
                    return new Utilities.Classes.Result<bool> { Success = false, Data = false, ErrorMessage = "Login Error: " + result.Error, ResultCode = Code.ExceptionEnd };
                }
                SaveTokens(result.AccessToken.ToString(), result.RefreshToken.ToString(), result.IdentityToken.ToString(), result.AccessTokenExpiration.ToString());
                // The stored practice context and cached demographics are cleared here, before the
                // syncs below rebuild them from the server for this session.
                Settings.Current.ClearPracticeContext();
                Settings.Current.Save(false);
                NotificationIcon.SetClinicianDemographics(null);
                ClinicianDemographicsStore.Delete();

                // Flows only into the calls below; it is gone again once Login returns.
                InLoginSync.Value = true;
                // This sync calls CallApiGet directly and not TryAPI, so it never reaches the
                // login path; of the two syncs, only SyncClinicianPreferences is guarded by the
                // InLoginSync flag.
                var clinicianDemographicResult = await SyncClinicianDemographics();
                if (!clinicianDemographicResult.Success)
                {
                    Log.Write(LogLevel.Warning, "Unable to sync clinician demographic data after login. " + clinicianDemographicResult.ErrorMessage);
                }
                else
                {
                    // The practice ODS code is fetched only when demographics synced, since that
                    // is what sets the current practice.
                    await Settings.Current.GetCurrentPracticeOdsCodeEncAsync();
                }

                // Runs even if the demographics sync failed, so preferences can still be applied.
                var clinicianPreferencesResult = await SyncClinicianPreferences();
                if (!clinicianPreferencesResult.Success)
                {
                    Log.Write(LogLevel.Warning, "Unable to sync clinician preferences after login. " + clinicianPreferencesResult.ErrorMessage);
                }

                NotificationIcon.Notify("Login Success.", ToolTipIcon.None);
                return new Utilities.Classes.Result<bool> { Success = true, Data = true, ResultCode = Code.API_Success };

            }
            catch (Exception ex)
            {
                // Detected by message text only. It needs an InvalidOperationException whose
                // message has both phrases, matched without regard to case; any other exception
                // gets the generic alert below.
                bool isDiscoveryConnectionIssue = ex is InvalidOperationException &&
                    ex.Message.IndexOf("Error loading discovery document", StringComparison.OrdinalIgnoreCase) >= 0 &&
                    ex.Message.IndexOf("actively refused", StringComparison.OrdinalIgnoreCase) >= 0;

                if (isDiscoveryConnectionIssue)
                {
                    ShowFatalServerConnectionAlert("Unable to reach authentication service.");
                    Log.Write(LogLevel.Warning, "API_Login_Discovery_Error:" + ex.Message);
                    NotificationIcon.Notify("Login unavailable: unable to reach authentication service.", ToolTipIcon.None);
                    return new Utilities.Classes.Result<bool>
                    {
                        Success = false,
                        Data = false,
                        ErrorMessage = "Unable to reach authentication service. Please check the local auth service is running and try again.",
                        ResultCode = Utilities.Audit.Code.ExceptionEnd
                    };
                }

                Log.Write(LogLevel.Error, "API_Login_Exception:" + ex.Message);
                if (Settings.Current.Debug)
                {
                    Log.Write(LogLevel.Error, "API_Login_Exception_Stack:" + ex.StackTrace);
                }
                // Other exceptions show the same alert, with the message added as the detail that
                // Debug mode reveals.
                ShowFatalServerConnectionAlert("Login failed: " + ex.Message);
                return new Utilities.Classes.Result<bool>
                {
                    Success = false,
                    Data = false,
                    ErrorMessage = "Login failed: " + ex.Message,
                    ResultCode = Utilities.Audit.Code.ExceptionEnd
                };
            }
        }

        /// <summary>
        /// Fetches the clinician's demographics and practices and applies them to Settings and the
        /// local store. The semaphore lets only one sync run at a time. A 401 or 403 gets one
        /// refresh retry but never a login, so this is safe to call from inside Login.
        /// </summary>
        public static async Task<Utilities.Classes.Result<ClinicianDemographic>> SyncClinicianDemographics()
        {
            await ClinicianDemographicSyncLock.WaitAsync();
            try
            {
                // The literal "{}" is sent as the GET body, through the same request path TryAPI
                // uses.
                Utilities.Classes.Result<string> result = await CallApiGet("api/clinician/demographic", "{}");

                if (IsAuthenticationError(result))
                {
                    Utilities.Classes.Result<string> refreshResult = await Refresh();
                    if (refreshResult.Success)
                    {
                        result = await CallApiGet("api/clinician/demographic", "{}");
                    }
                }

                // An empty body counts as failure even when the status was a success.
                if (!result.Success || string.IsNullOrWhiteSpace(result.Data))
                {
                    return new Utilities.Classes.Result<ClinicianDemographic>
                    {
                        Success = false,
                        ErrorMessage = result?.ErrorMessage ?? "No clinician demographic data returned.",
                        ResultCode = result?.ResultCode ?? Utilities.Audit.Code.ExceptionEnd,
                        StatusCode = result?.StatusCode
                    };
                }

                // Malformed JSON throws here and is turned into a failed result by the catch
                // below.
                ClinicianDemographic clinicianDemographic = JsonConvert.DeserializeObject<ClinicianDemographic>(result.Data);
                // A payload that parses but has its own Error text is treated as a failure, and
                // that text becomes the error message.
                if (clinicianDemographic == null || !string.IsNullOrWhiteSpace(clinicianDemographic.Error))
                {
                    return new Utilities.Classes.Result<ClinicianDemographic>
                    {
                        Success = false,
                        ErrorMessage = clinicianDemographic?.Error ?? "Unable to deserialize clinician demographic data.",
                        ResultCode = Utilities.Audit.Code.ExceptionEnd
                    };
                }

                // Only reached with a valid payload, so Settings and the store are never updated
                // with partial data.
                ApplyClinicianDemographicContext(clinicianDemographic);

                return new Utilities.Classes.Result<ClinicianDemographic>
                {
                    Success = true,
                    Data = clinicianDemographic,
                    ResultCode = Utilities.Audit.Code.API_Success
                };
            }
            catch (Exception ex)
            {
                Log.Write(LogLevel.Warning, "Clinician demographic sync failed. " + ex.Message);
                return new Utilities.Classes.Result<ClinicianDemographic>
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                    ResultCode = Utilities.Audit.Code.ExceptionEnd
                };
            }
            finally
            {
                // Released in finally, so an exception or an early return cannot leave later syncs
                // waiting forever.
                ClinicianDemographicSyncLock.Release();
            }
        }

        /// <summary>
        /// Pulls server preferences into local settings and, while the server has none saved,
        /// pushes up the legacy local values. This goes through TryAPI, so a 401 or 403 here can
        /// lead to an interactive login, except when Login's own sync calls it.
        /// </summary>
        public static async Task<Utilities.Classes.Result<ClinicianPreferences>> SyncClinicianPreferences()
        {
            try
            {
                var progress = new Progress<int>();
                // The local values are taken before the request, because
                // ApplyClinicianPreferencesResponse overwrites these settings with the server's
                // values.
                bool legacyOpenPelsaRoInViewer = Settings.Current.OpenPelsaRoInViewer;
                bool legacyFloatingWindowVertical = Settings.Current.FloatingBarVertical;
                Utilities.Classes.Result<string> result = await TryAPI("api/clinician/preferences", Utilities.APIType.GetData, "{}", progress);
                var preferencesResult = ApplyClinicianPreferencesResponse(result);

                // One-time migration of legacy local preferences into clinician preferences.
                if (preferencesResult.Success &&
                    !(preferencesResult.Data?.ModifiedUtc.HasValue == true) &&
                    (legacyOpenPelsaRoInViewer || legacyFloatingWindowVertical))
                {
                    // Runs only when the read succeeded, the server's ModifiedUtc has no value,
                    // and at least one local flag was true. Example: the server has never saved
                    // preferences and OpenPelsaRoInViewer was true locally, so this posts
                    // NewPrescription, true, false, with no personal target.
                    Utilities.Classes.Result<ClinicianPreferences> migrationResult = await UpdateClinicianPreferences(
                        MedicationImportMode.NewPrescription,
                        legacyOpenPelsaRoInViewer,
                        legacyFloatingWindowVertical,
                        usePersonalTargetBp: false,
                        personalTargetSystolic: null,
                        personalTargetDiastolic: null);

                    if (!migrationResult.Success)
                    {
                        // The failed GET-then-POST left the server's values in Settings, so the
                        // earlier local values and the floating bar orientation are put back and
                        // saved.
                        Settings.Current.OpenPelsaRoInViewer = legacyOpenPelsaRoInViewer;
                        Settings.Current.FloatingBarVertical = legacyFloatingWindowVertical;
                        WpfHost.SetFloatingBarOrientation(legacyFloatingWindowVertical);
                        Settings.Current.Save(false);
                    }

                    // After a migration attempt, the migration's result is returned in place of
                    // the earlier read.
                    return migrationResult;
                }

                return preferencesResult;
            }
            catch (Exception ex)
            {
                Log.Write(LogLevel.Warning, "Clinician preferences sync failed. " + ex.Message);
                return new Utilities.Classes.Result<ClinicianPreferences>
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                    ResultCode = Utilities.Audit.Code.ExceptionEnd
                };
            }
        }

        /// <summary>
        /// Posts all six preference values as a single update. The server's reply goes through the
        /// same apply step as a read, so the saved values also update Settings and
        /// CurrentClinicianPreferences.
        /// </summary>
        public static async Task<Utilities.Classes.Result<ClinicianPreferences>> UpdateClinicianPreferences(
            MedicationImportMode defaultMedicationImportMode,
            bool openPelsaRoInViewer,
            bool floatingWindowVertical,
            bool usePersonalTargetBp,
            int? personalTargetSystolic,
            int? personalTargetDiastolic)
        {
            var progress = new Progress<int>();
            // The anonymous type's property names, already camel-cased, become the JSON field
            // names.
            var payload = new
            {
                defaultMedicationImportMode,
                openPelsaRoInViewer,
                floatingWindowVertical,
                usePersonalTargetBp,
                personalTargetSystolic,
                personalTargetDiastolic
            };

            Utilities.Classes.Result<string> result = await TryAPI(
                "api/clinician/preferences",
                Utilities.APIType.PostData,
                payload,
                progress);

            return ApplyClinicianPreferencesResponse(result);
        }

        /// <summary>
        /// Applies a preferences response to local state. It fails without touching Settings when
        /// the call failed, the body is empty or Data is missing. Otherwise it stores Data and
        /// copies each field that differs into Settings, saving once only if something changed.
        /// DefaultMedicationImportMode is kept only in CurrentClinicianPreferences.
        /// </summary>
        private static Utilities.Classes.Result<ClinicianPreferences> ApplyClinicianPreferencesResponse(Utilities.Classes.Result<string> result)
        {
            if (!(result?.Success == true) || string.IsNullOrWhiteSpace(result.Data))
            {
                return new Utilities.Classes.Result<ClinicianPreferences>
                {
                    Success = false,
                    ErrorMessage = result?.ErrorMessage ?? "No clinician preferences were returned.",
                    ResultCode = result?.ResultCode ?? Utilities.Audit.Code.ExceptionEnd,
                    StatusCode = result?.StatusCode
                };
            }

            // Malformed JSON throws from here; SyncClinicianPreferences catches it, but
            // UpdateClinicianPreferences lets it reach its caller.
            var response = JsonConvert.DeserializeObject<ClinicianPreferencesResponse>(result.Data);
            if (response?.Data == null)
            {
                return new Utilities.Classes.Result<ClinicianPreferences>
                {
                    Success = false,
                    ErrorMessage = response?.Error ?? "Unable to deserialize clinician preferences.",
                    ResultCode = Utilities.Audit.Code.ExceptionEnd,
                    StatusCode = result.StatusCode
                };
            }

            // Replaced before the local settings are compared, so it always matches the latest
            // successful response.
            CurrentClinicianPreferences = response.Data;
            bool localSettingsChanged = false;
            if (Settings.Current.OpenPelsaRoInViewer != response.Data.OpenPelsaRoInViewer)
            {
                Settings.Current.OpenPelsaRoInViewer = response.Data.OpenPelsaRoInViewer;
                localSettingsChanged = true;
            }
            if (Settings.Current.FloatingBarVertical != response.Data.FloatingWindowVertical)
            {
                Settings.Current.FloatingBarVertical = response.Data.FloatingWindowVertical;
                // The floating bar is moved straight away when the orientation changes, not only
                // after the settings are saved.
                WpfHost.SetFloatingBarOrientation(response.Data.FloatingWindowVertical);
                localSettingsChanged = true;
            }
            if (Settings.Current.UsePersonalTargetBPOverride != response.Data.UsePersonalTargetBp)
            {
                Settings.Current.UsePersonalTargetBPOverride = response.Data.UsePersonalTargetBp;
                localSettingsChanged = true;
            }
            // The local target is replaced only when the server sends both values and either no
            // local target exists or one value differs. Example: server 135/85 against local
            // 140/90 replaces it; a server systolic of 135 with no diastolic leaves the local
            // target unchanged.
            if (response.Data.PersonalTargetSystolic.HasValue &&
                response.Data.PersonalTargetDiastolic.HasValue &&
                (Settings.Current.DefaultPatientTargetBP == null ||
                 Settings.Current.DefaultPatientTargetBP.Systolic != response.Data.PersonalTargetSystolic.Value ||
                 Settings.Current.DefaultPatientTargetBP.Diastolic != response.Data.PersonalTargetDiastolic.Value))
            {
                Settings.Current.DefaultPatientTargetBP = new Settings.TTargetBP
                {
                    Systolic = response.Data.PersonalTargetSystolic.Value,
                    Diastolic = response.Data.PersonalTargetDiastolic.Value
                };
                localSettingsChanged = true;
            }
            if (localSettingsChanged)
            {
                // Saved once, covering all the fields that changed above.
                Settings.Current.Save(false);
            }

            return new Utilities.Classes.Result<ClinicianPreferences>
            {
                Success = true,
                Data = response.Data,
                ResultCode = Utilities.Audit.Code.API_Success,
                StatusCode = result.StatusCode
            };
        }

        /// <summary>
        /// Chooses a practice in this order: the currently selected practice id, then the server's
        /// PracticeId, then the clinician's default practice. It then writes the clinician and
        /// practice details into Settings, the local store and the tray icon.
        /// Settings.Current.CurrentPractice is read without a null check here, so it must be set.
        /// </summary>
        private static void ApplyClinicianDemographicContext(ClinicianDemographic clinicianDemographic)
        {
            var selectedPractice = clinicianDemographic.FindPractice(Settings.Current.CurrentPractice.Id)
                ?? clinicianDemographic.FindPractice(clinicianDemographic.PracticeId)
                ?? clinicianDemographic.GetDefaultPractice();

            // When no practice matches, the id falls back to the server's PracticeId, or to an
            // empty string. The practice's name and ODS code then become empty and its target
            // values null.
            string practiceId = selectedPractice?.Id ?? clinicianDemographic.PracticeId ?? string.Empty;

            Settings.Current.HasMultiplePractices = clinicianDemographic.HasMultiplePractices;
            Settings.Current.CurrentClinicianTitle = clinicianDemographic.Title ?? string.Empty;
            Settings.Current.CurrentClinicianFirstName = clinicianDemographic.FirstName ?? string.Empty;
            Settings.Current.CurrentClinicianSurname = clinicianDemographic.Surname ?? string.Empty;
            Settings.Current.SetCurrentPractice(
                practiceId,
                selectedPractice?.Name ?? string.Empty,
                selectedPractice?.OdsCode ?? string.Empty,
                selectedPractice?.DefaultTargetSystolic,
                selectedPractice?.DefaultTargetDiastolic,
                selectedPractice?.TargetBpOverAge,
                selectedPractice?.OverAgeTargetSystolic,
                selectedPractice?.OverAgeTargetDiastolic);

            // Order used: the store is saved, then NotificationIcon is updated, then Settings is
            // persisted.
            ClinicianDemographicsStore.Save(clinicianDemographic);
            NotificationIcon.SetClinicianDemographics(clinicianDemographic);
            Settings.Current.Save(false);
        }

        /// <summary>
        /// Shows a blocking error dialog. The detail text is added only in Debug mode, and only
        /// when it is not blank.
        /// </summary>
        private static void ShowFatalServerConnectionAlert(string detail)
        {
            string userMessage = "Failure communicating with the PelsaRo Server.\r" +
                                 "\rPlease try again." +
                                 "\r\rIf this problem persists please check our FAQs or raise a support ticket at helpdesk.example or support@helpdesk.example";

            if (Settings.Current.Debug && !string.IsNullOrWhiteSpace(detail))
            {
                userMessage = userMessage + "\r\rDetails: " + detail;
            }

            UiHelpers.ShowForegroundMessage(userMessage, "Fatal Error", MessageBoxButtons.OK, MessageBoxIcon.Error, useEmbeddedDialog: true);
        }

        /// <summary>
        /// Stores each token that is not empty in two places: as plain text in NotificationIcon,
        /// where ReadTokens reads it, and encrypted in Settings. Empty values are skipped, so the
        /// earlier value stays. Example: a refresh that returns no new refresh token keeps the old
        /// one. Settings are saved once, and only if anything was stored.
        /// </summary>
        private static void SaveTokens(string resultAccessToken, string resultRefreshToken, string resultIdentityToken, string resultTokenExp)
        {
            bool changed = false;

            if (!String.IsNullOrEmpty(resultAccessToken))
            {
                NotificationIcon.OptBPT = resultAccessToken;
                Settings.Current.OptBPT = Utilities.Security.Crypto.Encrypt(resultAccessToken);
                changed = true;
            }
                        
            if (!String.IsNullOrEmpty(resultRefreshToken))
            {
                NotificationIcon.OptBPR = resultRefreshToken;
                Settings.Current.OptBPR = Utilities.Security.Crypto.Encrypt(resultRefreshToken);
                changed = true;
            }

            if (!String.IsNullOrEmpty(resultIdentityToken))
            {
                NotificationIcon.OptBPU = resultIdentityToken;
                Settings.Current.OptBPU = Utilities.Security.Crypto.Encrypt(resultIdentityToken);
                changed = true;
            }

            if (!string.IsNullOrEmpty(resultTokenExp))
            {
                NotificationIcon.OptBPTExp = resultTokenExp;
                Settings.Current.OptBPTExp = Utilities.Security.Crypto.Encrypt(resultTokenExp);
                changed = true;
            }

            if (changed)
            {
                Settings.Current.Save(false);
            }
        }

        /// <summary>
        /// Takes the token fields from NotificationIcon only and never from Settings, so a token
        /// reaches requests only after it has been put into NotificationIcon.
        /// </summary>
        private static void ReadTokens()
        {
            OptBPT = NotificationIcon.OptBPT;
            OptBPR = NotificationIcon.OptBPR;
            OptBPC = NotificationIcon.OptBPC;
            OptBPU = NotificationIcon.OptBPU;
        }

        /// <summary>
        /// When a pinned key is set, the result depends only on whether the certificate's public
        /// key string equals OptBPC, and sslPolicyErrors is not checked. When no pin is set, the
        /// connection is accepted only if standard validation found no errors.
        /// </summary>
        private static bool PinPublicKey(HttpRequestMessage requestMessage, X509Certificate2? certificate, X509Chain? chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // 1. If no pinned key is configured, rely on standard certificate validation
            if (string.IsNullOrEmpty(OptBPC))
            {
                return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
            }

            // 2. Safety check for the certificate
            if (certificate == null)
            {
                return false;
            }

            // 3. Compare the server's key with the pinned key
            string serverKey = certificate.GetPublicKeyString();
            // A mismatch is logged with the server's key string, and the return below then rejects
            // the connection. string.Equals is an ordinal comparison, so the stored pin must match
            // the certificate's key text exactly, including letter case.
            if (!serverKey.Equals(OptBPC))
            {
                Log.Write(LogLevel.Error, "Unexpected Domain PublicKey = " + serverKey);
            }
            return serverKey.Equals(OptBPC);
        }

        /// <summary>
        /// A single-slot semaphore, so only one SyncClinicianDemographics call runs at a time and
        /// overlapping callers wait their turn.
        /// </summary>
        private static readonly SemaphoreSlim ClinicianDemographicSyncLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set for the calls made by Login's own syncs, so their 401 or 403 cannot start another login.
        /// </summary>
        private static readonly AsyncLocal<bool> InLoginSync = new AsyncLocal<bool>();

        // SyncClinicianDemographics ensures the local clinician demographic cache
        // is refreshed after login so NotificationIcon and other desktop components
        // can read the latest practice and clinician context.
        // SyncClinicianPreferences similarly refreshes clinician-level desktop behaviour
        // such as Open PelsaRo, floating-window layout, and default medication import mode.

        static SystemBrowser browser = new SystemBrowser();
    }
}
