/*
 * Sends two kinds of telemetry to the server. UploadSupportLogsAsync picks this machine's newest
 * log file and uploads it through WebAPI.TryAPIFile, along with the machine GUID and app version.
 * NotifyCallHomeAsync collects a MachineInfoCollector snapshot, serializes it to JSON, passes it
 * through Crypto.EncryptGlobal and posts it wrapped in EncryptedPayload. Neither method throws.
 * The upload returns a failed Result carrying the message, and the notification only writes to the
 * log.
 */
using Microsoft.Extensions.Logging;
using PelsaRo.Desktop;
using PelsaRo.Utilities.Classes;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace PelsaRo.Utilities
{
    public static class CallHomeNotifier
    {
        public static async Task<Result<string>> UploadSupportLogsAsync()
        {
            try
            {
                var logDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "PelsaRo",
                    "Logs");
                // Looks in roaming AppData\PelsaRo\Logs for files named PelsaRoLogFile_ plus the
                // machine name, with any suffix ending in .txt. It picks the one with the latest
                // UTC write time. A missing folder or no match gives null.
                var logPath = Directory.Exists(logDirectory)
                    ? Directory
                        .GetFiles(logDirectory, $"PelsaRoLogFile_{Environment.MachineName}*.txt")
                        .OrderByDescending(File.GetLastWriteTimeUtc)
                        .FirstOrDefault()
                    : null;
                if (logPath == null)
                {
                    return new Result<string>
                    {
                        Success = false,
                        ErrorMessage = "The PelsaRo log file was not found. Turn on Log to file, reproduce the issue, then try again."
                    };
                }

                // GetOrCreate can create or rewrite machine-config.json, so this call may write to
                // disk before the upload starts.
                var machineGuid = MachineLocalConfigStore.GetOrCreate().MachineGuid;

                return await WebAPI.TryAPIFile(
                    "api/Telemetry/DesktopSupportLogs",
                    logPath,
                    machineGuid,
                    NotificationIcon.GetAppVersion()).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Write(LogLevel.Error, $"Support log upload failed: {ex.Message}");
                return new Result<string>
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        public static async Task NotifyCallHomeAsync()
        {
            try
            {
                // The null-conditional chain means a missing Settings.Current or ServerAPI skips
                // the call with a warning instead of throwing.
                if (string.IsNullOrWhiteSpace(Settings.Current?.ServerAPI?.URL))
                {
                    Log.Write(LogLevel.Warning, "Call home skipped because the ServerAPI URL is not configured.");
                    return;
                }

                var info = MachineInfoCollector.Collect();

                // A malformed URL makes the Uri constructor throw, and that exception ends in the
                // catch below. The client is disposed when the method returns.
                using var client = new HttpClient
                {
                    BaseAddress = new Uri(Settings.Current.ServerAPI.URL)
                };

                var infoJson = JsonSerializer.Serialize(info);
                var encryptedInfo = Crypto.EncryptGlobal(infoJson);

                var payload = new EncryptedPayload<string>(encryptedInfo);

                var response = await client.PostAsJsonAsync("api/Telemetry/DesktopDiagnostics", payload);
                // A non-success status throws here, so a failed call is logged as an error and the
                // success message is never written.
                response.EnsureSuccessStatusCode();

                Log.Write(LogLevel.Information, $"Call home notification succeeded with status {response.StatusCode}");
            }
            catch (Exception ex)
            {
                Log.Write(LogLevel.Error, $"Call home notification failed: {ex.Message}");
            }
        }
    }
}
