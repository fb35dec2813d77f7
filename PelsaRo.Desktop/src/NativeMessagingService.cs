/*
 * Start captures the calling thread's synchronization context and starts one background loop. On
 * each pass the loop opens a one-client inbound pipe, waits for a connection, reads one line and
 * hands it to Handle. Handle parses the line with TryGetPatient and posts OpenPatient to the
 * captured context, or calls it directly when no context was captured. Stop cancels the token,
 * which ends the wait and the loop. A patientId in the query is used before the path is checked.
 */
using System.IO.Pipes;
using Microsoft.Extensions.Logging;
using PelsaRo.Utilities;

namespace PelsaRo.Desktop
{
    /// <summary>
    /// The tray's end of the "UrlPipe" pipe, to which the browser-extension listener (PelsaRo-Listener)
    /// writes one URL per connection. A URL naming a PelsaRo patient, as
    /// ".../patient/{id}[/{route}]" or "...?patientId={id}[&amp;route={route}]", opens PelsaRo at that
    /// patient (FloatActions.LaunchBrowser) on the tray's UI thread; other URLs are logged and left.
    /// </summary>
    public static class NativeMessagingService
    {
        private const string PipeName = "UrlPipe";
        private static CancellationTokenSource? cancellation;
        private static SynchronizationContext? uiContext;

        /// <summary>
        /// Where a received patient goes: its PelsaRo id and the route within the patient's record.
        /// </summary>
        internal static Action<string, string> OpenPatient { get; set; } = FloatActions.LaunchBrowser;

        public static void Start()
        {
            // A second Start while the loop runs does nothing, and after Stop the null field lets
            // Start begin a new loop.
            if (cancellation != null) return;
            // Start must be called on the UI thread; without a context, OpenPatient runs on the
            // listener's thread.
            uiContext = SynchronizationContext.Current;
            cancellation = new CancellationTokenSource();
            var token = cancellation.Token;
            Task.Run(() => ListenAsync(token));
        }

        public static void Stop()
        {
            // Cancelling makes the pending WaitForConnectionAsync throw
            // OperationCanceledException, which returns from the loop; a read already in progress
            // is not given the token.
            cancellation?.Cancel();
            cancellation = null;
        }

        private static async Task ListenAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // A fresh server is made on each pass because one connection uses it up, and
                    // it is disposed at the end of the pass.
                    using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                    using var reader = new StreamReader(server);
                    // Only the first line is read, and a client that closes without writing gives
                    // null, which TryGetPatient rejects.
                    var url = await reader.ReadLineAsync().ConfigureAwait(false);
                    Handle(url);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    Log.Write(LogLevel.Error, "Browser extension pipe failed: " + ex.Message);
                    // The one-second pause stops a repeating pipe error from spinning the loop.
                    await Task.Delay(1000).ConfigureAwait(false);
                }
            }
        }

        private static void Handle(string? url)
        {
            if (!TryGetPatient(url, out var patientId, out var route))
            {
                Log.Write(LogLevel.Warning, "Browser extension URL names no PelsaRo patient: " + RestrictedWebViewLauncher.RedactUrl(url));
                return;
            }

            Log.Write(LogLevel.Information, "Browser extension patient received.");
            // Post queues the call and returns at once, so the listener goes back to waiting while
            // the patient opens on the UI thread.
            if (uiContext != null)
                uiContext.Post(_ => OpenPatient(patientId, route), null);
            else
                OpenPatient(patientId, route);
        }

        internal static bool TryGetPatient(string? url, out string patientId, out string route)
        {
            patientId = string.Empty;
            route = string.Empty;
            if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)) return false;

            // Parts without '=' are dropped, names match in any case, a repeated name keeps its
            // first value, and '+' becomes a space before unescaping; for example
            // "?PatientId=a%2Fb&route=x+y" gives id "a/b" and route "x y".
            var query = uri.Query.TrimStart('?').Split('&')
                .Select(part => part.Split(new[] { '=' }, 2))
                .Where(pair => pair.Length == 2)
                .GroupBy(pair => Uri.UnescapeDataString(pair[0]), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => Uri.UnescapeDataString(group.First()[1].Replace('+', ' ')), StringComparer.OrdinalIgnoreCase);
            // A blank patientId in the query falls through to the path form.
            if (query.TryGetValue("patientId", out var id) && !string.IsNullOrWhiteSpace(id))
            {
                patientId = id;
                route = query.TryGetValue("route", out var queryRoute) ? queryRoute : string.Empty;
                return true;
            }

            var segments = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var index = Array.FindIndex(segments, segment => segment.Equals("patient", StringComparison.OrdinalIgnoreCase));
            // For example "/app/patient/42/bp/history" gives index 1, id "42" and route
            // "bp/history", while a path ending at "patient" fails; only the first "patient"
            // segment counts, and the route segments stay escaped.
            if (index < 0 || index + 1 >= segments.Length) return false;
            patientId = Uri.UnescapeDataString(segments[index + 1]);
            route = string.Join("/", segments.Skip(index + 2));
            return true;
        }
    }
}
