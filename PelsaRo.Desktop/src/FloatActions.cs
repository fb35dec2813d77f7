/*
 * Carries out user-triggered actions: bringing forward or opening the new-patient, file-summary
 * and clinical-filing windows, building and copying a self sign-up URL, and opening the web app,
 * optionally on the current patient. Launching first makes sure the user is signed in, then syncs
 * preferences, builds a redirect route and wraps it in a callbackApp URL that carries practice
 * details from Settings.Current. The final URL goes to an embedded viewer or to the system
 * browser, depending on the OpenPelsaRoInViewer setting. Errors are logged and shown in foreground
 * message boxes, and the two network actions close the splash screen on each exit path.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using PelsaRo.Utilities;
using PelsaRo.Utilities.Classes;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace PelsaRo.Desktop
{
    public static class FloatActions
    {
        /// <summary>
        /// Shown instead of opening a window when the configured system type is a viewer app or an
        /// external browser.
        /// </summary>
        private static readonly string BrowserClinicalSystemMsg = "This button is not used for this Clinical System. Please use the Browser Extension.\r\rFor more information check our FAQs https://helpdesk.example";

        // Opens the New Patient form
        public static void NewPtAction()
        {
            // Desktop forms are refused for the browser-based system types.
            if (RequiresBrowserSelection())
            {
                UiHelpers.ShowForegroundMessage(BrowserClinicalSystemMsg, "Optimise BP", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // An open new-patient form is reused, restored from minimised and focused, so only one
            // exists; otherwise a new form is created and TryGetCurrentPt is called on it, and
            // this method does not Show it itself.
            if ((from open in System.Windows.Forms.Application.OpenForms.OfType<FormNewPt>() select open).Any())
            {
                var frm = (from open in System.Windows.Forms.Application.OpenForms.OfType<FormNewPt>() select open).First();
                frm.WindowState = FormWindowState.Normal;
                frm.Show();
                frm.BringToFront();
                frm.Activate();
            }
            else
            {
                var frmopen = new FormNewPt();
                frmopen.TryGetCurrentPt();
            }
        }

        // Opens the File Record Form
        public static void FileRecordAction_Wpf()
        {
            if (RequiresBrowserSelection())
            {
                UiHelpers.ShowForegroundMessage(BrowserClinicalSystemMsg, "Optimise BP", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Same single-instance rule for the file-summary form; a new form is handed to
            // FormActions rather than shown here.
            if ((from open in System.Windows.Forms.Application.OpenForms.OfType<FormFileSummary>() select open).Any())
            {
                var frm = (from open in System.Windows.Forms.Application.OpenForms.OfType<FormFileSummary>() select open).First();
                frm.WindowState = FormWindowState.Normal;
                frm.Show();
                frm.BringToFront();
                frm.Activate();
            }
            else
            {
                var frmopen = new FormFileSummary();
                frmopen.FormActions();
            }
        }

        public static void SelfSignupProcessAction_Wpf()
        {
            // Self sign-up uses the same clinical filing window.
            ClinicalFilingAction_Wpf();
        }

        public static void ClinicalFilingAction_Wpf()
        {
            // This is a WPF window, so it is looked up in the WPF window list rather than
            // OpenForms; if Application.Current is null, a new window is created.
            var existingFilingWindow = System.Windows.Application.Current?
                .Windows
                .OfType<ClinicalFilingWindow>()
                .FirstOrDefault();
            if (existingFilingWindow != null)
            {
                existingFilingWindow.WindowState = System.Windows.WindowState.Normal;
                existingFilingWindow.Show();
                existingFilingWindow.Activate();
            }
            else
            {
                var frmOpen = new ClinicalFilingWindow();
                if (System.Windows.Forms.Application.OpenForms.Count > 0)
                {
                    // With WinForms forms open, modeless keyboard interop is enabled so the WPF
                    // window receives keyboard input alongside the WinForms message loop.
                    ElementHost.EnableModelessKeyboardInterop(frmOpen);
                }
                frmOpen.Show();
                frmOpen.Activate();
            }
        }

        private static bool RequiresBrowserSelection()
        {
            // True only for the ViewerApp and ExternalBrowser system types.
            return Settings.Current.SystemType == Utilities.SystemType.ViewerApp
                || Settings.Current.SystemType == Utilities.SystemType.ExternalBrowser;
        }

        // Opens New Patient Landing Page in web browser
        public static async Task GetPracShortURL_Wpf()
        {
            Splash.ShowSplashScreen();
            try
            {
                var odsCodeEnc = Settings.Current.ODSCodeEnc;
                // The encrypted ODS code is cached in Settings.Current. Only when it is blank are
                // two server calls made: fetch the clinician details for odsCode, then post that
                // code for encryption. A failed call or a missing code closes the splash with no
                // message.
                if (string.IsNullOrWhiteSpace(odsCodeEnc))
                {
                    var progress = new Progress<int>();
                    // TryAPI runs on a thread-pool thread so the UI thread stays free while it
                    // waits.
                    var clinicianResult = await Task.Run(() => WebAPI.TryAPI("api/clinician/getdetails", APIType.GetData, "{}", progress));
                    if (!clinicianResult.Success || string.IsNullOrWhiteSpace(clinicianResult.Data))
                    {
                        Splash.CloseForm();
                        return;
                    }

                    var clinicianData = JObject.Parse(clinicianResult.Data);
                    var odsCode = clinicianData["odsCode"]?.Value<string>();
                    if (string.IsNullOrWhiteSpace(odsCode))
                    {
                        Splash.CloseForm();
                        return;
                    }

                    var payload = new
                    {
                        otptqua = odsCode
                    };
                    var encryptionResult = await Task.Run(() => WebAPI.TryAPI("api/practice/patient/EncryptUniqueCode", APIType.PostData, payload, progress));
                    if (!encryptionResult.Success || string.IsNullOrWhiteSpace(encryptionResult.Data))
                    {
                        Splash.CloseForm();
                        return;
                    }

                    var token = JObject.Parse(encryptionResult.Data);
                    // A response without key yields an empty string, which the check below treats
                    // as a failure.
                    odsCodeEnc = token.Value<string>("key") ?? string.Empty;
                    Settings.Current.ODSCodeEnc = odsCodeEnc;
                }

                if (!string.IsNullOrEmpty(odsCodeEnc))
                {
                    Settings.Current.ODSCodeEnc = odsCodeEnc;
                    var clinHost = Settings.Current.Server.Host;
                    var ptHost = clinHost.Replace("clin", "pt");
                    var URL = $"{Settings.Current.Server.Protocol}://{ptHost}/ps/{odsCodeEnc}";
                    // The WinForms clipboard, which Mono has too (WPF it has not).
                    System.Windows.Forms.Clipboard.SetText(URL);
                    Splash.CloseForm();
                    UiHelpers.ShowForegroundMessage(URL + "\n\n (copied to clipboard)", "Optimise BP Self Sign-up URL", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    Splash.CloseForm();
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a JSON parse error, closes the splash, logs the full
                // exception and shows a generic server-failure message.
                Splash.CloseForm();
                Log.Write(LogLevel.Error, "Problem getting Self Sign-up URL: " + ex?.ToString());
                UiHelpers.ShowForegroundMessage("Failure communicating with the PelsaRo Server.\r\rPlease try again.\r\rIf this problem persists please check our FAQs or raise a support ticket at helpdesk.example or support@helpdesk.example", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public static void LaunchCurrentPatientBrowser()
        {
            // Opens the app on the patient selected in the clinical system, whose id is read
            // through NotificationIcon.GetPtID.
            LaunchBrowser(null, true);
        }

        public static void LaunchBrowser(string? pelsaRoIdBrowserExt, string patientRoute)
        {
            // Used when the patient id comes from the caller, with a route under that patient.
            LaunchBrowser(pelsaRoIdBrowserExt, false, patientRoute);
        }

        // Opens PelsaRo Report in browser
        public static async void LaunchBrowser(string? pelsaRoIdBrowserExt = null, bool includeCurrentPatient = false, string? patientRoute = null, bool useViewerSetting = true)
        {
            // Callers cannot await this method, so all errors are caught here; the finally closes
            // the splash even after the early returns.
            Splash.ShowSplashScreen();

            try
            {
                // The session is checked in three steps: user info, then token refresh, then
                // interactive login. Only a failed login stops the launch, and that is logged at
                // Information level.
                var getUserInfoResult = await WebAPI.GetOIDCUserInfoAsync();
                if (!getUserInfoResult.Success)
                {
                    var refreshResult = await WebAPI.Refresh();
                    if (!refreshResult.Success)
                    {
                        var loginResult = await WebAPI.Login();
                        if (!loginResult.Success)
                        {
                            Log.Write(LogLevel.Information, "Login attempt failed while launching browser.");
                            return;
                        }
                    }
                }

                var preferencesResult = await WebAPI.SyncClinicianPreferences();
                if (!preferencesResult.Success)
                {
                    // A failed preference sync is logged but does not stop the launch; later reads
                    // of Settings.Current use the values already held.
                    Log.Write(LogLevel.Warning, "Unable to refresh clinician preferences before opening PelsaRo. " + preferencesResult.ErrorMessage);
                }

                var url = string.Empty;
                try
                {
                    string? redirectRoute = null;
                    // An explicit id takes precedence over includeCurrentPatient; with neither,
                    // the URL carries no redirect route.
                    if (!string.IsNullOrEmpty(pelsaRoIdBrowserExt))
                    {
                        redirectRoute = BuildPatientRedirectRoute(pelsaRoIdBrowserExt, patientRoute);
                    }
                    else if (includeCurrentPatient)
                    {
                        var ptIdResult = await NotificationIcon.GetPtID();
                        if (ptIdResult.Success && !string.IsNullOrWhiteSpace(ptIdResult.Data))
                        {
                            redirectRoute = BuildPatientRedirectRoute(ptIdResult.Data, patientRoute);
                        }
                        else
                        {
                            // With no patient, the error message from GetPtID is shown if there is
                            // one, otherwise a default message.
                            Splash.CloseForm();
                            UiHelpers.ShowForegroundMessage(string.IsNullOrWhiteSpace(ptIdResult.ErrorMessage) ? "No patient is currently selected in the Clinical System." : ptIdResult.ErrorMessage, "Optimise BP", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return;
                        }
                    }

                    // The route is URL-encoded before it goes into a4, because it may contain ?
                    // and & added by AddDesktopViewFlag, which would otherwise split the outer
                    // query.
                    url = string.IsNullOrWhiteSpace(redirectRoute)
                        ? BuildCallbackAppUrl()
                        : BuildCallbackAppUrl(WebUtility.UrlEncode(redirectRoute));
                }
                catch (Exception ex)
                {
                    // For a current-patient launch, a failure while reading the patient or
                    // building the route is reported as no selected patient; other launches still
                    // open the app without a redirect.
                    if (includeCurrentPatient)
                    {
                        Splash.CloseForm();
                        Log.Write(LogLevel.Warning, "Current patient launch failed before URL creation: " + ex.Message);
                        UiHelpers.ShowForegroundMessage("No patient is currently selected in the Clinical System.", "Optimise BP", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    url = BuildCallbackAppUrl();
                }

                Splash.CloseForm();

                // Only the part before ? is logged, so the query parameters stay out of the log.
                Log.Write(LogLevel.Debug, "LaunchBrowserURL:" + url.Split('?')[0]);

                OpenPelsaRoUrl(url, useViewerSetting);
            }
            catch (Exception ex)
            {
                Splash.CloseForm();
                Log.Write(LogLevel.Error, "Problem launching browser: " + ex?.ToString());
                UiHelpers.ShowForegroundMessage("Please try again.\r\rIf this problem persists please check our FAQs helpdesk.example or email support@helpdesk.example", "An error has occured", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Splash.CloseForm();
            }
        }

        public static void OpenPelsaRoUrl(string url, bool useViewerSetting = true)
        {
            // Passing useViewerSetting as false forces the system browser whatever the setting
            // says.
            if (useViewerSetting && Settings.Current.OpenPelsaRoInViewer)
            {
                RestrictedWebViewLauncher.Open(url);
                return;
            }

            OpenUrl(url);
        }

        private static string BuildPatientRedirectRoute(string patientId, string? patientRoute = null)
        {
            // The default route is blood-pressure, with whitespace and leading or trailing slashes
            // stripped. A route already starting with patient/ is used unchanged and patientId is
            // ignored; id 42 with route "/notes/" gives patient/42/notes.
            var route = string.IsNullOrWhiteSpace(patientRoute) ? "blood-pressure" : patientRoute.Trim().Trim('/');
            var redirectRoute = route.StartsWith("patient/", StringComparison.OrdinalIgnoreCase)
                ? route
                : $"patient/{patientId}/{route}";

            return AddDesktopViewFlag(redirectRoute);
        }

        private static void OpenUrl(string url)
        {
            SystemBrowser.OpenBrowser(url);
        }

        private static string AddDesktopViewFlag(string route)
        {
            // The setting is read directly here, independent of the useViewerSetting argument.
            if (!Settings.Current.OpenPelsaRoInViewer)
            {
                return route;
            }

            // & is used when a query is already present: patient/42/blood-pressure?x=1 becomes
            // patient/42/blood-pressure?x=1&desktopView=1.
            return route + (route.Contains("?") ? "&" : "?") + "desktopView=1";
        }

        private static string BuildCallbackAppUrl(string? redirectRoute = null)
        {
            // redirectRoute is appended as given, so the caller must already have encoded it,
            // while the practice values are escaped here.
            var launchParams = new List<string>
            {
                "a1=APP_ID_PLACEHOLDER",
                "a2=" + NotificationIcon.OptBPT,
                "clientId=" + Uri.EscapeDataString("desktopClient")
            };

            if (!string.IsNullOrWhiteSpace(redirectRoute))
            {
                launchParams.Add("a4=" + redirectRoute);
            }

            // Practice id and ODS code are added only when Settings.Current.CurrentPractice has
            // non-blank values.
            if (!string.IsNullOrWhiteSpace(Settings.Current.CurrentPractice?.Id))
            {
                launchParams.Add("practiceId=" + Uri.EscapeDataString(Settings.Current.CurrentPractice.Id));
            }

            if (!string.IsNullOrWhiteSpace(Settings.Current.CurrentPractice?.OdsCode))
            {
                launchParams.Add("practiceOdsCode=" + Uri.EscapeDataString(Settings.Current.CurrentPractice.OdsCode));
            }

            // No separator is inserted between Server.URL and callbackApp.
            return Settings.Current.Server.URL + "callbackApp?" + string.Join("&", launchParams);
        }
    }
}
