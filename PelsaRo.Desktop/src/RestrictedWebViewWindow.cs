using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace PelsaRo.Desktop
{
    /// <summary>
    /// The embedded viewer that RestrictedWebViewLauncher opens: a WebView2 control in a window of
    /// the configured viewport size. Every navigation, including ones the page starts and new
    /// windows it asks for, must pass the launcher's rule (https on the configured server);
    /// anything else is cancelled.
    /// </summary>
    internal sealed class RestrictedWebViewWindow : Form
    {
        private readonly WebView2 webView = new() { Dock = DockStyle.Fill };

        public RestrictedWebViewWindow(int width, int height)
        {
            Text = "Optimise BP";
            ClientSize = new Size(width, height);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(webView);
            webView.NavigationStarting += (_, e) =>
            {
                if (!RestrictedWebViewLauncher.IsAllowedNavigation(e.Uri, out Uri _))
                {
                    e.Cancel = true;
                    RestrictedWebViewLauncher.WriteDebug("WebView navigation blocked: " + RestrictedWebViewLauncher.RedactUrl(e.Uri));
                }
            };
            webView.CoreWebView2InitializationCompleted += (_, initialisation) =>
            {
                // Without the WebView2 runtime there is no CoreWebView2: the launcher's message.
                if (!initialisation.IsSuccess)
                {
                    RestrictedWebViewLauncher.ReportLaunchFailure(webView.Source, initialisation.InitializationException);
                    return;
                }

                // A page that asks for a new window is kept in this one, under the same rule.
                webView.CoreWebView2.NewWindowRequested += (_, e) =>
                {
                    e.Handled = true;
                    if (RestrictedWebViewLauncher.IsAllowedNavigation(e.Uri, out var allowed))
                        webView.CoreWebView2.Navigate(allowed.ToString());
                };
            };
        }

        public void BringToForeground()
        {
            if (WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Normal;
            Show();
            BringToFront();
            Activate();
        }

        public void Navigate(Uri uri) => webView.Source = uri;
    }
}
