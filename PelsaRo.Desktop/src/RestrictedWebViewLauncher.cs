/*
 * Gates embedded-viewer navigation on the configured server: a URL passes only as https on that
 * server's host and port, with relative URLs resolved against its root. A single window is kept in
 * a static field, created on first use and reused by later calls, and URLs reach the log only
 * after RedactUrl hides their query.
 */
using System;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using PelsaRo.Utilities;

namespace PelsaRo.Desktop;

internal static class RestrictedWebViewLauncher
{
    /// <summary>
    /// Cleared by the FormClosed handler; HasOpenWindow also checks IsDisposed, so a disposed
    /// window is replaced rather than reused.
    /// </summary>
    private static RestrictedWebViewWindow _window;

    internal static bool HasOpenWindow => _window != null && !_window.IsDisposed;

    public static bool TryResolveAllowedUrl(string requestedUrl, out Uri allowedUrl)
        => TryResolveAllowedUrl(requestedUrl, Settings.Current.Server, out allowedUrl);

    internal static bool TryResolveAllowedUrl(string requestedUrl, Settings.TServer server, out Uri allowedUrl)
    {
        allowedUrl = null;
        if (server == null || string.IsNullOrWhiteSpace(server.Host)) return false;
        var portPart = server.Port.HasValue ? ":" + server.Port.Value : string.Empty;
        var authorityText = $"{server.Protocol}://{server.Host}{portPart}/";
        if (!Uri.TryCreate(authorityText, UriKind.Absolute, out var authority)) return false;
        if (!string.Equals(authority.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
        if (!Uri.TryCreate(requestedUrl, UriKind.RelativeOrAbsolute, out var candidate)) return false;
        if (!candidate.IsAbsoluteUri && !Uri.TryCreate(authority, candidate, out candidate)) return false;
        if (!string.Equals(candidate.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.Equals(candidate.Host, authority.Host, StringComparison.OrdinalIgnoreCase)) return false;
        if (candidate.Port != authority.Port) return false;

        allowedUrl = candidate;
        return true;
    }

    /// <summary>
    /// Opens the Optimise BP window only for URLs matching the configured server.
    /// </summary>
    public static void Open(string requestedUrl)
    {
        if (!TryResolveAllowedUrl(requestedUrl, out var allowedUrl))
        {
            WriteDebug("WebView URL blocked: " + RedactUrl(requestedUrl));
            return;
        }

        try
        {
            if (!HasOpenWindow)
            {
                // A missing or non-positive setting falls back to 1200 by 800; size applies only
                // when a window is created, so an open window keeps its own.
                var height = Settings.Current.EmbeddedWebView?.ViewportHeight > 0
                    ? Settings.Current.EmbeddedWebView.ViewportHeight
                    : 800;
                var width = Settings.Current.EmbeddedWebView?.ViewportWidth > 0
                    ? Settings.Current.EmbeddedWebView.ViewportWidth
                    : 1200;

                _window = new RestrictedWebViewWindow(width, height);
                _window.FormClosed += (_, _) => _window = null;

                WriteDebug("WebView opened.");
            }

            _window.BringToForeground();
            _window.Navigate(allowedUrl);

            WriteDebug("WebView URL navigated: " + RedactUrl(allowedUrl));
        }
        catch (Exception ex)
        {
            // Creation and navigation failures are both reported here and not rethrown.
            ReportLaunchFailure(allowedUrl, ex);
        }
    }

    /// <summary>
    /// A failed launch, here or in the viewer's own WebView2 initialisation, is logged and the
    /// user told.
    /// </summary>
    internal static void ReportLaunchFailure(Uri allowedUrl, Exception ex)
    {
        Log.Write(LogLevel.Error, $"WebView launch failure for {RedactUrl(allowedUrl)}: {ex}");

        UiHelpers.ShowForegroundMessage(
            "Unable to open Optimise BP in the embedded viewer. Please ensure the Microsoft Edge WebView2 Runtime is installed.",
            "Optimise BP",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
    }

    /// <summary>
    /// Applies the same check as Open, against the current server settings.
    /// </summary>
    internal static bool IsAllowedNavigation(string requestedUrl, out Uri allowedUrl)
        => TryResolveAllowedUrl(requestedUrl, out allowedUrl);

    internal static string RedactUrl(object url)
    {
        if (url == null) return string.Empty;
        if (!Uri.TryCreate(url.ToString(), UriKind.RelativeOrAbsolute, out var uri)) return url.ToString();
        // Query values are replaced by a marker, and GetLeftPart drops any fragment, so logs keep
        // only scheme, host and path. A relative URL, which GetLeftPart refuses, keeps its path.
        return uri.IsAbsoluteUri
            ? uri.GetLeftPart(UriPartial.Path) + (string.IsNullOrEmpty(uri.Query) ? string.Empty : "?[redacted]")
            : uri.OriginalString.Split('?', '#')[0];
    }

    internal static void WriteDebug(string message)
    {
        // Settings.Current may be null, in which case nothing is written.
        if (Settings.Current?.Debug == true) Log.Write(LogLevel.Debug, message);
    }
}
