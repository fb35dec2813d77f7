/*
 * Runs a small HTTP server on the loopback address that waits for one browser request and hands
 * its query string or form body to the caller as a string. The constructor starts the listener and
 * a background loop at once, and the loop passes each request to HandleRequestAsync. That method
 * completes a shared TaskCompletionSource on the first accepted GET or form POST.
 * WaitForCallbackAsync awaits that source against a timeout. Dispose cancels the shared shutdown
 * token and stops the listener, which ends the loop and makes a pending wait throw.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PelsaRo.Desktop;

public sealed class LoopbackHttpListener : IDisposable
{
    /// <summary>
    /// Used when WaitForCallbackAsync is given zero or a negative timeout.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromMinutes(5);
    private static readonly byte[] SuccessPageBytes = Encoding.UTF8.GetBytes(
        """<body onload='window.close()'><br><br><center><img src='https://www.logo-host.example/assets/images/LogoH.svg' height='60' alt='Logo'><h2>Please close this window and return to the application.</h2></center></body>""");
    private static readonly byte[] InvalidRequestBytes = Encoding.UTF8.GetBytes("<h1>Invalid request.</h1>");

    private readonly string _url;
    private readonly HttpListener _listener = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps the awaiting caller's continuation from running inline
    /// on the listener loop's thread when TrySetResult is called.
    /// </summary>
    private readonly TaskCompletionSource<string> _source = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _shutdownCts = new();
    private bool _disposed;

    public string Url => _url;

    public LoopbackHttpListener(int port, string path = null)
    {
        path ??= string.Empty;
        // One leading slash is dropped so "/cb" becomes "cb" and the URL ends in "/cb" rather than
        // "//cb".
        if (path.StartsWith('/')) path = path[1..];

        _url = $"http://127.0.0.1:{port}/{path}";

        // HttpListener prefixes must end with a slash, so one is appended for registration while
        // Url keeps the form without it.
        var prefix = _url.EndsWith("/", StringComparison.Ordinal) ? _url : _url + "/";
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        // Not awaited; the loop runs until shutdown or until the first result is set.
        _ = ListenLoopAsync(_shutdownCts.Token);
    }

    private async Task ListenLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (HttpListenerException)
            {
                // Stop or Close during Dispose makes GetContextAsync fail this way, which ends the
                // loop.
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }

            await HandleRequestAsync(context).ConfigureAwait(false);

            // Once a result is set, the loop stops and no further requests are served.
            if (_source.Task.IsCompleted)
                break;
        }
    }

    private async Task HandleRequestAsync(HttpListenerContext context)
    {
        try
        {
            if (context.Request.HttpMethod.Equals("GET", StringComparison.OrdinalIgnoreCase))
            {
                // Uri.Query includes the leading "?", or is empty when the URL has no query.
                var value = context.Request.Url?.Query ?? string.Empty;
                await WriteResponseAsync(context.Response, 200, SuccessPageBytes).ConfigureAwait(false);
                _source.TrySetResult(value);
                return;
            }

            if (context.Request.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase))
            {
                // The comparison is exact, so a content type carrying a charset parameter gets 415
                // and does not complete the wait.
                if (!string.Equals(context.Request.ContentType, "application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase))
                {
                    await WriteResponseAsync(context.Response, 415, InvalidRequestBytes).ConfigureAwait(false);
                    return;
                }

                using var sr = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                var body = await sr.ReadToEndAsync().ConfigureAwait(false);
                await WriteResponseAsync(context.Response, 200, SuccessPageBytes).ConfigureAwait(false);
                _source.TrySetResult(body);
                return;
            }

            await WriteResponseAsync(context.Response, 405, InvalidRequestBytes).ConfigureAwait(false);
        }
        catch
        {
            // Any failure while reading or responding cancels the source, so the await in
            // WaitForCallbackAsync throws.
            _source.TrySetCanceled();
        }
    }

    private static async Task WriteResponseAsync(HttpListenerResponse response, int statusCode, byte[] payload)
    {
        response.StatusCode = statusCode;
        response.ContentType = "text/html; charset=utf-8";
        // The length is set before writing because the headers go out with the first write.
        response.ContentLength64 = payload.Length;
        try
        {
            await response.OutputStream.WriteAsync(payload, 0, payload.Length).ConfigureAwait(false);
        }
        finally
        {
            // Closing the output stream finishes the response and sends it to the browser.
            response.OutputStream.Close();
        }
    }

    public async Task<string> WaitForCallbackAsync(int timeoutInSeconds = 0, CancellationToken cancellationToken = default)
    {
        var timeout = timeoutInSeconds > 0 ? TimeSpan.FromSeconds(timeoutInSeconds) : DefaultTimeout;
        // Linking lets either Dispose or the caller's token end the delay early.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(_shutdownCts.Token, cancellationToken);
        var timeoutTask = Task.Delay(timeout, timeoutCts.Token);
        var completedTask = await Task.WhenAny(_source.Task, timeoutTask).ConfigureAwait(false);
        if (completedTask == timeoutTask)
        {
            // Separates cancellation from a real timeout; both surface as TaskCanceledException.
            if (cancellationToken.IsCancellationRequested || _shutdownCts.IsCancellationRequested)
                throw new TaskCanceledException("Browser callback was canceled.");
            throw new TaskCanceledException("Timed out waiting for browser callback.");
        }

        // Stops the pending delay timer once the callback has arrived.
        timeoutCts.Cancel();
        return await _source.Task.ConfigureAwait(false);
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        // Cancelling first lets the loop and any waiting caller see shutdown before the listener
        // is torn down.
        _shutdownCts.Cancel();
        try
        {
            try
            {
                // Errors from Stop are ignored so that Close and token disposal still run.
                _listener.Stop();
            }
            catch
            {
            }
        }
        finally
        {
            _listener.Close();
            _shutdownCts.Dispose();
        }
    }
}
