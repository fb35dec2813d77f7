/*
 * Runs the desktop app from the notification area: it builds the tray icon and its context menu,
 * picks the clinical-system manager, decrypts the stored tokens into static fields, starts the
 * native messaging service and the WPF host, and keeps the floating bar and the menu in step. The
 * constructor calls Initialise first. Initialise runs SetManager, then ReadTokens, then builds the
 * menu, and last of all queues a one-off practice-data refresh for when the message loop goes
 * idle. Static members such as Manager, ClinicianDemographics and the Opt fields hold state shared
 * across the app. The static patient helpers read the selected patient from the clinical system
 * and then look that patient up through the Core API's searchpatient endpoint.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using PelsaRo.Utilities.Classes;

namespace PelsaRo.Desktop
{
    public class NotificationIcon : ApplicationContext
    {
        /// <summary>
        /// Public and static, so it can be reached without an instance of this context; it is
        /// assigned once in Initialise and hidden by the Exit item before the application closes.
        /// </summary>
        public static NotifyIcon TrayIcon;
        ContextMenuStrip ContextMenu;
        ToolStripMenuItem MenuSettings;
        ToolStripMenuItem MenuItemClose;
        ToolStripMenuItem MenuSwitchPractice;
        ToolStripMenuItem MenuCommsShow;
        ToolStripMenuItem MenuCommsHide;
        ToolStripMenuItem MenuLaunchBrowser;
        ToolStripLabel MenuCurrentPractice;
        ToolStripLabel MenuCurrentUser;
        ToolStripSeparator Separator1;

        /// <summary>
        /// Set to true by the constructor only when a username is already stored; in the first-run
        /// branch it stays false.
        /// </summary>
        public static bool FirstRunDone = false;
        /// <summary>
        /// These static fields hold decrypted copies of the matching Settings.Current values,
        /// filled by ReadTokens; each stays null when its stored value is null or empty.
        /// </summary>
        public static string OptBPT = null;
        public static string OptBPR = null;
        public static string OptBPC = null;
        public static string OptBPU = null;
        public static string OptBPTExp = null;
        /// <summary>
        /// The PelsaRo Core API that filings are reported to.
        /// </summary>
        public static string Core => Settings.Current.ServerAPI.URL;
        public static event EventHandler<ConnectionEventArgs> OnEvent; //Allows the sub prgrams to invoke notifications, ie Exception notification to user.
        public static int FormNewPtProgress { get; set; }
        public static int FormFileSummaryProgress { get; set; }
        public static int FormSelfSignupProcessProgress { get; set; }
        bool FormFloatStatus { get; set; } //True if the comms form is visible
        public static int VoidProgress { get; set; } //0 to 100 percentage for setting main form progress bar in web calls if progressbar.
        Form FormSettingsUI;
        /// <summary>
        /// The handler list is copied to a local before the null test, so a handler removed between
        /// the test and the loop cannot cause a null call. With no subscribers the message is
        /// dropped silently.
        /// </summary>
        public static void Notify(string message, ToolTipIcon notificationIcon = ToolTipIcon.None)
        {
            EventHandler<ConnectionEventArgs> subscribers = OnEvent;
            if (subscribers == null)
                return;

            ConnectionEventArgs args = new ConnectionEventArgs
            {
                Message = message,
                NotificationIcon = notificationIcon
            };

            // Each handler is invoked on its own, so one that throws is logged as a warning and
            // the remaining handlers still receive the message; the sender is null because this
            // method is static.
            foreach (EventHandler<ConnectionEventArgs> subscriber in subscribers.GetInvocationList())
            {
                try
                {
                    subscriber.Invoke(null, args);
                }
                catch (Exception ex)
                {
                    Utilities.Log.Write(
                        LogLevel.Warning,
                        $"Notification subscriber failed. {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Reset to false at the start of every SetManager call and set to true only when building
        /// the Emis manager threw.
        /// </summary>
        public static bool EmisUnavailableOnThisMachine { get; private set; }
        public static Interface.IManager Manager { get; set; }
        public static ClinicianDemographic ClinicianDemographics { get; private set; }

        /// <summary>
        /// Chooses a manager from Settings.Current.SystemType, and any unlisted type gets
        /// Test.Manager. It then gives the manager a fresh Interface.Settings built from
        /// ClinicalGet and subscribes to its Updated event so edits are written back. Each call
        /// creates a new settings object and a new subscription.
        /// </summary>
        public static void SetManager()
        {
            EmisUnavailableOnThisMachine = false;

            try
            {
                Manager = Settings.Current.SystemType switch
                {
                    Utilities.SystemType.Emis => new Emis.Manager(),
                    Utilities.SystemType.TPP => new TPP.Manager(),
                    Utilities.SystemType.Vision => new Vision.Manager(),
                    Utilities.SystemType.Semble => new Semble.Manager(),
                    Utilities.SystemType.Cliniko => new Cliniko.Manager(),
                    _ => new Test.Manager()
                };
            }
            catch (Exception ex) when (Settings.Current.SystemType == Utilities.SystemType.Emis)
            {
                EmisUnavailableOnThisMachine = true;

                // EMIS could not be initialised on this machine, so fall back to the Test manager.
                Utilities.Log.Write(
                    LogLevel.Error,
                    $"Failed to initialise EMIS on this machine. Falling back to the Test manager.\r\r{ex}");

                Manager = new Test.Manager();
            }

            // This has to come after the switch, because Manager is only guaranteed non-null once
            // a branch or the fallback has assigned it.
            Manager.Settings = new Interface.Settings(Settings.Current.ClinicalGet());
            Manager.Settings.Updated += Manager_OnSettingsUpdated;

            Manager.Audit = new AuditDesktop();
        }

        /// <summary>
        /// Copies the manager's whole settings dictionary back into the clinical settings and
        /// saves, so any change made through Manager.Settings is persisted.
        /// </summary>
        public static void Manager_OnSettingsUpdated(object sender, EventArgs args)
        {
            Settings.Current.ClinicalSet(Manager.Settings.Dictionary);
            Settings.Current.Save(false);
        }
        /// <summary>
        /// Replaces the cached demographics and raises ClinicianDemographicsChanged synchronously
        /// with a null sender; ReadTokens assigns the field directly and so raises no event.
        /// </summary>
        public static void SetClinicianDemographics(ClinicianDemographic clinicianDemographic)
        {
            ClinicianDemographics = clinicianDemographic;
            ClinicianDemographicsChanged?.Invoke(null, EventArgs.Empty);
        }

        public static event EventHandler ClinicianDemographicsChanged;


        /// <summary>
        /// Returns the practice name only when several practices exist and the name is not blank; a
        /// single practice, or a blank name, gives the fixed text "Launch PelsaRo".
        /// </summary>
        public static string GetLaunchDisplayText()
        {
            if (Settings.Current.HasMultiplePractices &&
                !string.IsNullOrWhiteSpace(Settings.Current.CurrentPractice?.Name))
            {
                return Settings.Current.CurrentPractice.Name;
            }

            return "Launch PelsaRo";
        }

        /// <summary>
        /// Blank or null parts are dropped before joining, so title "Dr", no first name and surname
        /// "Smith" give "Dr Smith", and three blank parts give "Logged in user: Unknown".
        /// </summary>
        public static string GetLoggedInUserDisplayText()
        {
            var loggedInNameParts = new[]
            {
                Settings.Current.CurrentClinicianTitle,
                Settings.Current.CurrentClinicianFirstName,
                Settings.Current.CurrentClinicianSurname
            }.Where(part => !string.IsNullOrWhiteSpace(part));

            string loggedInName = string.Join(" ", loggedInNameParts);
            return string.IsNullOrWhiteSpace(loggedInName)
                ? "Logged in user: Unknown"
                : loggedInName;
        }

        public static string GetCurrentPracticeMenuText()
        {
            if (!string.IsNullOrWhiteSpace(Settings.Current.CurrentPractice?.Name))
            {
                return $"{Settings.Current.CurrentPractice.Name}";
            }

            return "Practice: Unknown";
        }

        /// <summary>
        /// After Initialise, warns about a non-en-GB culture, restores the floating bar to its
        /// saved visibility, starts native messaging, prompts on first run, and opens Settings when
        /// a clinical system still has to be chosen or the Emis manager failed.
        /// </summary>
        public NotificationIcon()
        {
            Initialise();

            CultureInfo culture = CultureInfo.InstalledUICulture;
            string message = string.Empty;
            // InstalledUICulture is the operating system's install culture, not the current
            // user's, so an en-US install shows the warning even when the user's formats are
            // British.
            if (culture.Name != "en-GB")
            {
                message += "This systems date format is set to " + culture.Name + ".";
                message += "\r\rThe PelsaRo Desktop App has been tested using en-GB for filing data into the Clinical System.";
                message += "\r\rFor further information please check our FAQs help.example or email support@help.example";
                UiHelpers.ShowForegroundMessage(message, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning, suppressSoftwareNotice: true);
            }

            // Besides showing or hiding the bar, this also sets which of the Show and Hide menu
            // items is visible.
            FormCommsStatusAction(Settings.Current.FormFloatVisible);
            NativeMessagingService.Start();

            // An empty stored username is taken as a first run, and Settings opens once the
            // message box returns OK.
            if (string.IsNullOrEmpty(Settings.Current.User.Username))
            {
                DialogResult firstRunDialogResult = UiHelpers.ShowForegroundMessage("It appears that this is the first time you have used PelsaRo.\rPlease check your settings to configure the system.", "PelsaRo", MessageBoxButtons.OK, MessageBoxIcon.Information, suppressSoftwareNotice: true);
                if (firstRunDialogResult == DialogResult.OK)
                {
                    OpenSettingsUI();
                    Utilities.Log.Write(LogLevel.Information, "First run of Optimise BP Desktop.");
                }
            }
            else
            {
                FirstRunDone = true;
            }

            if (Settings.Current.RequiresClinicalSystemSelection || EmisUnavailableOnThisMachine)
            {
                UiHelpers.ShowForegroundMessage(
                    "The setting for EMIS was selected, however EMIS doesn't appear to be installed on this machine.\r\r" +
                    "Please choose a different Clinical System Type in Settings.",
                    "Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error,
                    suppressSoftwareNotice: true);
                OpenSettingsUI();
            }
        }

        /// <summary>
        /// Application.Idle fires every time the message queue empties, so the handler removes
        /// itself first and the sync runs only once. It does nothing when both stored token
        /// settings are empty, and a failed sync is only logged.
        /// </summary>
        private async void RefreshPracticeDataOnStartup(object sender, EventArgs e)
        {
            Application.Idle -= RefreshPracticeDataOnStartup;
            if (string.IsNullOrEmpty(Settings.Current.OptBPT) && string.IsNullOrEmpty(Settings.Current.OptBPR))
                return;

            Result<ClinicianDemographic> result = await WebAPI.SyncClinicianDemographics();
            if (!result.Success)
            {
                Utilities.Log.Write(LogLevel.Warning, $"Startup practice data refresh failed. {result.ErrorMessage}");
            }
        }

        /// <summary>
        /// Each non-empty stored value is decrypted into its static field, and an empty one leaves
        /// the field as it was. The cached demographics are then loaded from the store.
        /// </summary>
        private void ReadTokens()
        {
            if (!string.IsNullOrEmpty(Settings.Current.OptBPT))
            {
                OptBPT = Utilities.Security.Crypto.Decrypt(Settings.Current.OptBPT);
            }

            if (!string.IsNullOrEmpty(Settings.Current.OptBPR))
            {
                OptBPR = Utilities.Security.Crypto.Decrypt(Settings.Current.OptBPR);
            }

            if (!string.IsNullOrEmpty(Settings.Current.OptBPC))
            {
                OptBPC = Utilities.Security.Crypto.Decrypt(Settings.Current.OptBPC);
            }

            if (!string.IsNullOrEmpty(Settings.Current.OptBPU))
            {
                OptBPU = Utilities.Security.Crypto.Decrypt(Settings.Current.OptBPU);
            }

            if (!string.IsNullOrEmpty(Settings.Current.OptBPTExp))
            {
                OptBPTExp = Utilities.Security.Crypto.Decrypt(Settings.Current.OptBPTExp);
            }

            ClinicianDemographics = ClinicianDemographicsStore.TryLoad();
        }
            

        /// <summary>
        /// The WPF host is started before anything can show the floating bar, and the exit handler
        /// stops native messaging and the host together. SetManager runs before ReadTokens, and the
        /// idle hook is added last so the refresh runs once the message loop has started.
        /// </summary>
        private void Initialise()
        {
            WpfHost.EnsureStarted();
            Application.ApplicationExit += (_, _) =>
            {
                NativeMessagingService.Stop();
                WpfHost.Shutdown();
            };
            SetManager();

            if (Settings.Current.RequiresClinicalSystemSelection)
            {
                Utilities.Log.Write(LogLevel.Warning, "EMIS is selected, but the local EMIS installation files were not found.");
            }

            ReadTokens();
            // The returned task is not awaited, so Initialise carries on building the menu at
            // once.
            Utilities.CallHomeNotifier.NotifyCallHomeAsync();

            MenuLaunchBrowser = new ToolStripMenuItem
            {
                Text = "Launch PelsaRo",
                ToolTipText = "Launch Optimise BP Clinician Interface"
            };
            MenuLaunchBrowser.Click += MenuLaunchBrowser_Click;

            MenuCurrentUser = new ToolStripLabel
            {
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Text = GetLoggedInUserDisplayText()
            };

            MenuCurrentPractice = new ToolStripLabel
            {
                Font = new Font("Segoe UI", 9, FontStyle.Bold),
                Text = GetCurrentPracticeMenuText()
            };

            MenuSwitchPractice = new ToolStripMenuItem
            {
                Text = "Switch Practice"
            };

            Separator1 = new ToolStripSeparator();

            MenuCommsShow = new ToolStripMenuItem
            {
                Text = "Show Floating Window"
            };
            MenuCommsShow.Click += MenuCommsShow_Click;

            // Starts hidden; the constructor's FormCommsStatusAction call then sets the real
            // visibility of both this item and the Show item.
            MenuCommsHide = new ToolStripMenuItem
            {
                Text = "Hide Floating Window",
                Visible = false
            };
            MenuCommsHide.Click += MenuCommsHide_Click;

            MenuSettings = new ToolStripMenuItem
            {
                Text = "Settings"
            };
            MenuSettings.Click += MenuSettings_Click;

            MenuItemClose = new ToolStripMenuItem
            {
                Text = "Exit"
            };
            MenuItemClose.Click += MenuItemClose_Click;

            ContextMenu = new ContextMenuStrip
            {
                ImageScalingSize = new Size(32, 32)
            };
            // The labels and the practice submenu are rebuilt on every opening instead of on
            // change events, so a login or practice change made elsewhere shows the next time the
            // menu opens.
            ContextMenu.Opening += ContextMenu_Opening;
            // The order here is the order shown: the user and practice labels first, then a
            // separator, then the actions, with Exit last.
            ContextMenu.Items.AddRange(new ToolStripItem[] {
            MenuCurrentUser,
            MenuCurrentPractice,
                Separator1,
                MenuSwitchPractice,
            MenuLaunchBrowser,
            MenuCommsShow,
            MenuCommsHide,
            MenuSettings,
            MenuItemClose});

            // Visible = true puts the icon in the notification area as soon as it is built.
            TrayIcon = new NotifyIcon
            {
                BalloonTipIcon = ToolTipIcon.Info,
                BalloonTipText = "Double click to launch Optimise BP Clinician Interface",
                BalloonTipTitle = "Optimise BP Clinician",
                ContextMenuStrip = ContextMenu,
                Icon = Properties.Resources.Favicon,
                Text = "PelsaRo",
                Visible = true
            };
            TrayIcon.DoubleClick += TrayIcon_DoubleClick;

            Application.Idle += RefreshPracticeDataOnStartup;

        }

        /// <summary>
        /// Toggles from FormFloatStatus, which holds the visibility WpfHost reported after the last
        /// show or hide.
        /// </summary>
        private void TrayIcon_DoubleClick(object sender, EventArgs e)
        {
            FormCommsStatusAction(!FormFloatStatus);
        }

        private void MenuLaunchBrowser_Click(object sender, EventArgs e)
        {
            FloatActions.LaunchBrowser(null, false, null, true);
        }

        private void ContextMenu_Opening(object sender, CancelEventArgs e)
        {
            MenuCurrentUser.Text = GetLoggedInUserDisplayText();
            MenuCurrentPractice.Text = GetCurrentPracticeMenuText();
            RebuildPracticeMenu();
        }

        /// <summary>
        /// The Switch Practice item is shown only when more than one distinct practice exists. Each
        /// entry carries its PracticeSummary in Tag for the click handler, and the current practice
        /// is shown in bold.
        /// </summary>
        private void RebuildPracticeMenu()
        {
            // Old items, with the fonts made for them, are released first so repeated openings
            // neither add duplicates nor leak. Each item goes before its font: leaving the list
            // measures its text with that font.
            foreach (var oldItem in MenuSwitchPractice.DropDownItems.Cast<ToolStripItem>().ToList())
            {
                var oldFont = oldItem.Font;
                oldItem.Dispose();
                oldFont.Dispose();
            }
            // Clear empties the collection after the disposals, so no old entry can remain in the
            // list.
            MenuSwitchPractice.DropDownItems.Clear();

            var practices = GetAvailablePractices();

            bool hasMultiplePractices = practices.Count > 1;
            MenuSwitchPractice.Visible = hasMultiplePractices;

            if (!hasMultiplePractices)
                return;


            foreach (var practice in practices)
            {
                // The comparison ignores case, and a null current Id matches no entry because
                // entries with a blank Id were already filtered out.
                bool isCurrentPractice = string.Equals(
                    practice.Id,
                    Settings.Current.CurrentPractice?.Id,
                    StringComparison.OrdinalIgnoreCase);

                // An ODS code is added in brackets when present, so name "North" with code "X1"
                // shows "North (X1)", and without a code it shows just "North".
                var menuItem = new ToolStripMenuItem
                {
                    Text = string.IsNullOrWhiteSpace(practice.OdsCode)
                        ? practice.Name
                        : $"{practice.Name} ({practice.OdsCode})",
                    Tag = practice,
                    Font = new Font(
                        "Segoe UI",
                        9,
                        isCurrentPractice ? FontStyle.Bold : FontStyle.Regular)
                };

                menuItem.Click += MenuPracticeItem_Click;

                MenuSwitchPractice.DropDownItems.Add(menuItem);
            }
        }

        /// <summary>
        /// Uses the in-memory demographics, and reads the store only when none are cached and
        /// several practices are expected; the stored copy is not kept, so each call reloads it.
        /// Practices with a blank Id are dropped and duplicates are merged by Id ignoring case,
        /// keeping the first, so Ids "p1", "P1" and "p2" give two entries; missing demographics or
        /// practices give an empty list.
        /// </summary>
        private System.Collections.Generic.List<PracticeSummary> GetAvailablePractices()
        {
            var demographics = ClinicianDemographics;

            if (demographics is null && Settings.Current.HasMultiplePractices)
            {
                demographics = ClinicianDemographicsStore.TryLoad();
            }

            return demographics?.Practices?
                       .Where(practice => !string.IsNullOrWhiteSpace(practice?.Id))
                       .GroupBy(practice => practice.Id, System.StringComparer.OrdinalIgnoreCase)
                       .Select(group => group.First())
                       .ToList()
                   ?? new System.Collections.Generic.List<PracticeSummary>();
        }

        /// <summary>
        /// Ignores any sender that is not a practice entry, and does nothing when the chosen
        /// practice is already current. Otherwise it stores the practice with its BP targets,
        /// updates the live manager settings, saves, awaits the ODS encoding call, and then
        /// refreshes the label and submenu.
        /// </summary>
        private async void MenuPracticeItem_Click(object sender, EventArgs e)
        {
            if (sender is not ToolStripMenuItem menuItem ||
                menuItem.Tag is not PracticeSummary selectedPractice)
                return;

            if (string.Equals(
                    Settings.Current.CurrentPractice?.Id,
                    selectedPractice.Id,
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            Settings.Current.SetCurrentPractice(
                selectedPractice.Id,
                selectedPractice.Name,
                selectedPractice.OdsCode,
                selectedPractice.DefaultTargetSystolic,
                selectedPractice.DefaultTargetDiastolic,
                selectedPractice.TargetBpOverAge,
                selectedPractice.OverAgeTargetSystolic,
                selectedPractice.OverAgeTargetDiastolic);

            // The live manager settings are brought in line with the new practice before the
            // settings are written out.
            ApplyLivePracticeConfiguration();
            Settings.Current.Save(false);

            await Settings.Current.GetCurrentPracticeOdsCodeEncAsync();

            // Awaiting inside a WinForms event handler resumes on the UI thread, so the menu can
            // be changed here.
            MenuCurrentPractice.Text = GetCurrentPracticeMenuText();
            RebuildPracticeMenu();

        }
        
        /// <summary>
        /// Applies only when a manager with settings exists and the system type is Emis. CDB gets
        /// the bare ODS code and both organisation fields get it prefixed with "A", so code "X123"
        /// gives "AX123". CurrentPractice is expected to be set, as the click handler has just
        /// assigned it.
        /// </summary>
        private static void ApplyLivePracticeConfiguration()
        {
            if (Manager?.Settings is null)
                return;

            if (Settings.Current.SystemType != Utilities.SystemType.Emis)
                return;

            Manager.Settings["CDB"] = Settings.Current.CurrentPractice.OdsCode;
            Manager.Settings["tbReceivingOrganisation"] = "A" + Settings.Current.CurrentPractice.OdsCode;
            Manager.Settings["tbSendingOrganisation"] = "A" + Settings.Current.CurrentPractice.OdsCode;
        }

        /// <summary>
        /// The icon is hidden before exiting so it does not linger in the notification area, and
        /// Application.Exit then fires the ApplicationExit handler from Initialise.
        /// </summary>
        private void MenuItemClose_Click(object sender, EventArgs e)
        {
            TrayIcon.Visible = false;
            Application.Exit();
        }

        private void MenuSettings_Click(object sender, EventArgs e)
        {
            OpenSettingsUI();
        }

        /// <summary>
        /// Keeps one Settings window. A live one is refreshed, restored from minimised, shown if
        /// hidden and brought to the front; otherwise a new one is made, refreshed and shown
        /// modeless.
        /// </summary>
        void OpenSettingsUI()
        {
            if (FormSettingsUI is not null && !FormSettingsUI.IsDisposed)
            {
                if (FormSettingsUI is SettingsUI settingsUI)
                {
                    settingsUI.RefreshSessionState();
                }

                if (FormSettingsUI.WindowState == FormWindowState.Minimized)
                    FormSettingsUI.WindowState = FormWindowState.Normal;

                if (!FormSettingsUI.Visible)
                    FormSettingsUI.Show();

                FormSettingsUI.BringToFront();
                FormSettingsUI.Activate();
                return;
            }

            FormSettingsUI = new SettingsUI();

            // Clear the reference when the user closes the Settings window so the
            // next menu click creates a new Settings window instead of reusing a
            // disposed instance.
            FormSettingsUI.FormClosed += (_, _) => FormSettingsUI = null;

            if (FormSettingsUI is SettingsUI settingsUiRefresh)
            {
                settingsUiRefresh.RefreshSessionState();
            }

            FormSettingsUI.Show();
        }

        void FormFloatShow()
        {
            WpfHost.ShowFloatingBar();
        }

        void FormFloatHide()
        {
            WpfHost.HideFloatingBar();
        }

        private void MenuCommsShow_Click(object sender, EventArgs e)
        {
            FormCommsStatusAction(true);
        }

        private void MenuCommsHide_Click(object sender, EventArgs e)
        {
            FormCommsStatusAction(false);
        }



        /// <summary>
        /// Asks the host to show or hide the bar, then reads the visibility the host actually
        /// reports, so the menu and the saved setting follow the real state rather than the
        /// request.
        /// </summary>
        void FormCommsStatusAction(bool ActionShowForm)
        {
            if (ActionShowForm)
            {
                FormFloatShow();
            }
            else
            {
                FormFloatHide();
            }

            MenuFormCommsToggle(WpfHost.IsFloatingBarVisible);
        }

        /// <summary>
        /// Saves only when the visibility differs from the stored value, and always leaves exactly
        /// one of the Show and Hide items visible.
        /// </summary>
        void MenuFormCommsToggle(bool FormVisible)
        {
            FormFloatStatus = FormVisible; // True if the comms form is visible

            if (Settings.Current.FormFloatVisible != FormVisible)
            {
                Settings.Current.FormFloatVisible = FormVisible;
                Settings.Current.Save(false);
            }

            MenuCommsShow.Visible = !FormVisible;
            MenuCommsHide.Visible = FormVisible;
        }

        /// <summary>
        /// Reads the file version of the running assembly, and returns an empty string when its
        /// Location is empty, as GetFileVersion rejects a blank path.
        /// </summary>
        public static string GetAppVersion()
        {
            return GetFileVersion(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Looks for the named file in the same folder as the running assembly; a blank name or
        /// folder gives an empty string.
        /// </summary>
        public static string GetSiblingAppVersion(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return string.Empty;
            }

            string appDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (string.IsNullOrWhiteSpace(appDirectory))
            {
                return string.Empty;
            }

            return GetFileVersion(Path.Combine(appDirectory, fileName));
        }

        /// <summary>
        /// Never throws: a blank path, a missing file, a null FileVersion or any exception all give
        /// an empty string, and only an exception is logged.
        /// </summary>
        public static string GetFileVersion(string filePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                {
                    return string.Empty;
                }

                string version = FileVersionInfo.GetVersionInfo(filePath).FileVersion;
                return version ?? string.Empty;
            }
            catch (Exception ex)
            {
                Utilities.Log.Write(LogLevel.Warning, $"Unable to read file version for {filePath}. {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Shows the splash for the whole lookup and closes it before each return. The patient
        /// selected in the clinical system is looked up by surname through the Core API and matched
        /// on NHS number. Success needs a non-null Core id; a clinical-system failure keeps its
        /// message, or falls back to a default one, with the not-found code.
        /// </summary>
        public static async Task<Result<string>> GetPtID()
        {
            Splash.ShowSplashScreen();
            var GetClinSysCurrentPtData = await GetClinSysCurrentPt();

            if (GetClinSysCurrentPtData?.Success == true && GetClinSysCurrentPtData.Data != null)
            {
                var PelsaRoCorePtID = await GetPelsaRoCorePtID(GetClinSysCurrentPtData.Data.NHSNumber, GetClinSysCurrentPtData.Data.LastName);

                if (PelsaRoCorePtID.Success && PelsaRoCorePtID.Data != null)
                {
                    Splash.CloseForm();
                    return PelsaRoCorePtID;
                }

                // The Core failure is passed on with its own message and result code.
                Splash.CloseForm();
                return new Result<string>
                {
                    Success = false,
                    Data = null,
                    ErrorMessage = PelsaRoCorePtID.ErrorMessage,
                    ResultCode = PelsaRoCorePtID.ResultCode
                };
            }

            Splash.CloseForm();
            return new Result<string>
            {
                Success = false,
                Data = null,
                ErrorMessage = string.IsNullOrWhiteSpace(GetClinSysCurrentPtData?.ErrorMessage)
                    ? "No patient is currently selected in the Clinical System."
                    : GetClinSysCurrentPtData.ErrorMessage,
                ResultCode = Utilities.Audit.Code.ADhocGroupSearchPatientIDNotFound
            };
        }

        /// <summary>
        /// A patient id from the browser extension is used when it is non-empty; otherwise the
        /// manager is asked on a pool thread so the caller's thread is not held during that call.
        /// The demographics call then runs on the calling thread.
        /// </summary>
        internal static async Task<Result<FileSummaryClinPt>> GetClinSysCurrentPt(string PID_BrowserExt = null)
        {
            Result<string> PID;

            if (!String.IsNullOrEmpty(PID_BrowserExt))
            {
                PID = new Result<string> { Success = true, Data = PID_BrowserExt };
            }
            else
            {
                PID = await Task.Run(() => Manager.GetCurrentSelection(null));
            }

            // A successful result with a blank id counts as no selection.
            if (PID?.Success == true && !string.IsNullOrWhiteSpace(PID.Data))
            {
                var CurrentSelection = Manager.GetCurrentDemographics(PID.Data);

                if (CurrentSelection?.Success == true)
                {
                    var FileSummaryClinPt = new FileSummaryClinPt();
                    FileSummaryClinPt.ClinSysID = PID.Data;
                    // The format uses the current culture's month names, so a date of birth of 7
                    // March 1950 becomes "1950 Mar 07" under English cultures.
                    FileSummaryClinPt.dateOfBirth = CurrentSelection.Data.DateOfBirth.ToString("yyyy MMM dd");
                    FileSummaryClinPt.FirstName = CurrentSelection.Data.FirstName;
                    FileSummaryClinPt.LastName = CurrentSelection.Data.LastName;
                    FileSummaryClinPt.NHSNumber = CurrentSelection.Data.NhsNumber;

                    return new Result<FileSummaryClinPt>
                    {
                        Success = true,
                        Data = FileSummaryClinPt,
                        ResultCode = Utilities.Audit.Code.ADhocGroupSearchPatient
                    };
                }
                else
                {
                    string errorMessage = CurrentSelection?.ErrorMessage ?? string.Empty;
                    Utilities.Log.Write(LogLevel.Warning, "Failed to get Demographics. " + errorMessage);
                    return new Result<FileSummaryClinPt>
                    {
                        Success = false,
                        Data = null,
                        ErrorMessage = "Failed to get Demographics:" + errorMessage,
                        ResultCode = Utilities.Audit.Code.ADhocGroupSearchPatientIDNotFound
                    };
                }
            }
            else
            {
                // An empty error, or one that IsNoCurrentPatientMessage recognises, becomes the
                // friendly no-patient text; any other error is shown after "Failed to get NHS
                // Number" and two line breaks.
                string pidError = PID?.ErrorMessage ?? string.Empty;
                Utilities.Log.Write(LogLevel.Warning, "Failed to get NHS Number. " + pidError);

                string message = string.IsNullOrWhiteSpace(pidError)
                    ? "No patient is currently selected in the Clinical System."
                    : IsNoCurrentPatientMessage(pidError)
                        ? "No patient is currently selected in the Clinical System."
                        : "Failed to get NHS Number\r\r" + pidError;

                return new Result<FileSummaryClinPt>
                {
                    Success = false,
                    Data = null,
                    ErrorMessage = message,
                    ResultCode = Utilities.Audit.Code.ADhocGroupSearchPatientIDNotFound
                };
            }
        }

        /// <summary>
        /// Matches case-insensitively by substring and treats null as empty, so "No Patient
        /// Selected" is recognised while "Timeout" is not.
        /// </summary>
        private static bool IsNoCurrentPatientMessage(string message)
        {
            string value = (message ?? string.Empty).ToLowerInvariant();
            return value.Contains("no patient") ||
                   value.Contains("no nhs number returned") ||
                   value.Contains("current selection");
        }
        /// <summary>
        /// Searches by patientId when a browser-extension id is given, otherwise by surname.
        /// Progress percentages are written to VoidProgress. A match returns its id, no match
        /// returns the not-found-in-R360 code, and an API failure or any exception returns the API
        /// error code.
        /// </summary>
        public static async Task<Result<string>> GetPelsaRoCorePtID(string PelsaRo_NHSNumber, string PtLastName,
            string PID_BrowserExt = null)
        {
            // Progress<int> captures the synchronisation context current when it is created, so
            // VoidProgress is updated on that context.
            var progress = new Progress<int>(percent => { VoidProgress = percent; });

            try
            {
                Result<string> result;
                if (PID_BrowserExt != null)
                {
                    result = await WebAPI.TryAPI(
                        "api/clinician/patient/searchpatient",
                        Utilities.APIType.GetWithParameter,
                        "?patientId=" + PID_BrowserExt,
                        progress);
                }
                else
                {
                    // The surname is URI-escaped and null becomes empty, so "De Souza" is sent as
                    // "surname=De%20Souza".
                    result = await WebAPI.TryAPI(
                        "api/clinician/patient/searchpatient",
                        Utilities.APIType.GetWithParameter,
                        "?surname=" + Uri.EscapeDataString(PtLastName ?? string.Empty),
                        progress);
                }

                if (result.Success == true)
                {
                    // Each patient is read through dynamic binding, so a response missing the
                    // expected members fails at run time and ends in the catch below.
                    FileSummaryCorePtJSON FileSummaryCorePtDeserializedClass =
                        Newtonsoft.Json.JsonConvert.DeserializeObject<FileSummaryCorePtJSON>(result.Data);

                    foreach (dynamic patient in FileSummaryCorePtDeserializedClass.patients)
                    {
                        // The NHS number comparison is checked before the id comparison, so on a
                        // browser-extension lookup a patient whose NHS number equals
                        // PelsaRo_NHSNumber returns its service id rather than its clinical
                        // system id.
                        if (patient.nhsNumber == PelsaRo_NHSNumber)
                        {
                            return new Result<string>
                            {
                                Success = true,
                                Data = patient.id.ToString(),
                                ResultCode = Utilities.Audit.Code.ADhocGroupSearchPatientSuccess
                            };
                        }
                        // This branch returns the clinical system id, so a browser-extension
                        // lookup maps a service id back to the clinical system's patient.
                        if (patient.id == PID_BrowserExt)
                        {
                            return new Result<string>
                            {
                                Success = true,
                                Data = patient.clinicalSystemId.ToString(),
                                ResultCode = Utilities.Audit.Code.ADhocGroupSearchPatientSuccess
                            };
                        }
                    }

                    return new Result<string>
                    {
                        Success = false,
                        Data = null,
                        ErrorMessage = "No patients with that last name and NHS number found in the PelsaRo database.\n\nHave they been registered for PelsaRo?",
                        ResultCode = Utilities.Audit.Code.ADhocGroupSearchPatientIDNotFoundInR360
                    };
                }

                return new Result<string>
                {
                    Success = false,
                    Data = null,
                    ErrorMessage = result.ErrorMessage,
                    ResultCode = Utilities.Audit.Code.ADhocGroupSearchPatientAPIError
                };
            }
            catch (Exception ex)
            {
                return new Result<string>
                {
                    Success = false,
                    Data = null,
                    ErrorMessage = ex.Message,
                    ResultCode = Utilities.Audit.Code.ADhocGroupSearchPatientAPIError
                };
            }
        }

    }
}
