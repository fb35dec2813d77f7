/*
 * Starts the desktop tray application as a single instance, using a named mutex so a second launch
 * only shows an already-running notice. The first instance sets up logging, may run the update
 * check, then runs the NotificationIcon message loop until it ends. InitialiseLogging builds three
 * separate loggers and stores them in Log.Logger, AuditDesktop.Logger and Update.UpdaterLogger.
 * The mutex and mutexOwned fields are shared by Main, ReleaseMutexIfOwned and
 * RestartApplicationGracefully, which release the mutex once when the loop ends or before a
 * relaunch.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using System.Windows.Forms;
using PelsaRo.Utilities;
using Serilog;
using Log = PelsaRo.Utilities.Log;
using static PelsaRo.Desktop.AuditDesktop;

namespace PelsaRo.Desktop
{
    public static class Program
    {
        private static Mutex? mutex;
        /// <summary>
        /// True only while this process holds the mutex, so a release is tried once and never on a
        /// mutex it does not own, where ReleaseMutex would throw.
        /// </summary>
        private static bool mutexOwned;

        /// <summary>
        /// WinForms needs the UI thread in a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            //Ensure single instance. 
            mutex = new Mutex(false, "{3e9c6bed-e689-4f9f-8bc8-a5717534c6b9}");
            bool createdNew = false;
            // WaitOne(0) tries to take the mutex without waiting: true means no other instance
            // holds it, and false leads to the already-running notice.
            try
            {
                createdNew = mutex.WaitOne(0, false);
                mutexOwned = createdNew;
            }
            catch (AbandonedMutexException)
            {
                // Previous instance crashed or was killed. The OS has granted
                // us ownership of the now-abandoned mutex, so proceed normally.
                mutexOwned = true;
                createdNew = true;
            }

            if (createdNew)
            {
                InitialiseLogging();

                //Check for updated, checkin group policy / settings

                bool skip = true;

                // skip stays true, and the update check runs, unless IgnoreUpdatesUntil parses to
                // a date later than today; an empty or unparseable value still checks. For
                // example, tomorrow's date sets skip to false and goes straight to the tray icon.
                if (!string.IsNullOrEmpty(Settings.Current.IgnoreUpdatesUntil))
                {
                    if (DateTime.TryParse(Settings.Current.IgnoreUpdatesUntil, out DateTime ignoreUntil))
                    {
                        if (ignoreUntil > DateTime.Today)
                        {
                            skip = false;
                        }
                    }
                }

                if (skip)
                {
                    // Runs synchronously before any window exists: the updater's own update is
                    // installed first, then the app update is queried.
                    Update.CheckAndInstallUpdaterUpdateAsync().GetAwaiter().GetResult();
                    bool updatable = Update.IsUpdateAvailableAsync().Result;
                    if (updatable)
                    {
                        // Application.Run blocks until the message loop ends, and the mutex is
                        // released only afterwards, so later launches are refused for the whole
                        // session.
                        Application.Run(new NotificationIcon());
                        ReleaseMutexIfOwned();
                    }
                    else
                    {
                        Application.Run(new NotificationIcon());
                        ReleaseMutexIfOwned();
                    }
                }
                else
                {
                    Application.Run(new NotificationIcon());
                    ReleaseMutexIfOwned();
                }

            }
            else
            {
                // Reached when another process holds the mutex: this launch shows a foreground
                // notice and returns without logging or a message loop.
                string message = string.Empty;
                message += "The Harbor Health Desktop App is already running.";
                message += "\r\rPlease check the taskbar in the bottom right for our icon and double click to activate the toolbar.";
                message += "\r\rFor further information please check our FAQs helpdesk.example or email support@helpdesk.example";
                UiHelpers.ShowForegroundMessage(message, "Harbor Health", MessageBoxButtons.OK, MessageBoxIcon.Information, true);
            }
        }

        public static void InitialiseLogging()
        {
            // Shared updater log directory — outside user profile so the updater
            // (running under LOCALSYSTEM) can write to it
            string updaterLogDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "PelsaRo",
                "Updater");
            Directory.CreateDirectory(updaterLogDirectory);

            // User log directory
            string userLogDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PelsaRo",
                "Logs");
            // Roll threshold in bytes for every file sink below; at 5,000,000 bytes a file is
            // closed and writing continues in a new numbered file.
            int MaxLogSize = 5000000; //5Mb

            // Error / Main Log - useful info and Errors from main app
            Log.OnLogException -= Log_OnLogException;
            // Removing before adding keeps a single subscription if InitialiseLogging runs more
            // than once.
            Log.OnLogException += Log_OnLogException;

            var loggerFactory = LoggerFactory.Create(builder =>
            {
                // The factory minimum decides what reaches Serilog, whose own minimum is Verbose:
                // Trace and up in debug mode, otherwise only Error and Critical.
                if (Settings.Current.Debug)
                {
                    builder.SetMinimumLevel(LogLevel.Trace);
                }
                else
                {
                    builder.SetMinimumLevel(LogLevel.Error);
                }

                // With LogFile off this factory has no providers, so Log.Logger writes nowhere.
                if (Settings.Current.LogFile)
                {
                    string filePath = Path.Combine(userLogDirectory, "PelsaRoLogFile_" + Environment.MachineName + ".txt");

                    // dispose: false leaves the Serilog logger alive when the factory is disposed,
                    // and shared: true lets several processes append to one file.
                    builder.AddSerilog(
                        new LoggerConfiguration().MinimumLevel.Verbose()
                            .WriteTo.File(
                                path: filePath,
                                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                                fileSizeLimitBytes: MaxLogSize,
                                shared: true,
                                rollOnFileSizeLimit: true,
                                retainedFileCountLimit: 10)
                            .CreateLogger(),
                        dispose: false);
                }
            });
            Log.Logger = loggerFactory.CreateLogger("PelsaRo");

            // Audit Log - Sending a note or a message.
            var AuditLoggerFactory = LoggerFactory.Create(builder =>
            {
                builder.SetMinimumLevel(LogLevel.Information);
                if (Settings.Current.LogFile)
                {
                    string filePath = Path.Combine(userLogDirectory, "PelsaRoAuditFile_" + Environment.MachineName + ".txt");
                    // retainedFileCountLimit: null keeps every rolled audit file, unlike the
                    // ten-file cap on the main and updater logs.
                    builder.AddSerilog(
                        new LoggerConfiguration().MinimumLevel.Information()
                            .WriteTo.File(
                                path: filePath,                               
                                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                                fileSizeLimitBytes: MaxLogSize,
                                shared: true,
                                rollOnFileSizeLimit: true,
                                retainedFileCountLimit: null)
                            .CreateLogger(),
                        dispose: false);
                }
            });
            AuditDesktop.Logger = AuditLoggerFactory.CreateLogger("PelsaRoAuditLog");

            // Updater Log - Errors with updater service.
            var UpdateLoggerFactory = LoggerFactory.Create(builder =>
            {
                builder.SetMinimumLevel(LogLevel.Information);
                string filePath = Path.Combine(updaterLogDirectory, "PelsaRo-Desktop-updating-Updater-LogFile_" + Environment.MachineName + ".txt");
                builder.AddSerilog(
                    new LoggerConfiguration().MinimumLevel.Information()
                        .WriteTo.File(
                            path: filePath,
                            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                            fileSizeLimitBytes: MaxLogSize,
                            shared: true,
                            rollOnFileSizeLimit: true,
                            retainedFileCountLimit: 10)
                        .CreateLogger(),
                    dispose: false);
            });
            Update.UpdaterLogger = UpdateLoggerFactory.CreateLogger("PelsaRoUpdaterLog");
        }

        //Log exceptions to the notification window.
        public static void Log_OnLogException(object? sender, EventArgs e)
        {
            // The event args are cast to Log.LogEventArgs to reach the exception message.
            string message = "Failed to log an error." + "\r\r" +
                 "Error Message:" + ((Log.LogEventArgs)e).Exception.Message + "\r\r" +
                 "This is not expected, please raise a support ticket at helpdesk.example or support@helpdesk.example";
            UiHelpers.ShowForegroundMessage(message, "An Error Occured", MessageBoxButtons.OK, MessageBoxIcon.Warning, true);
        }

        public static void ReleaseMutexIfOwned()
        {
            if (mutexOwned)
            {
                // Clearing the flag makes later calls do nothing.
                mutex!.ReleaseMutex();
                mutexOwned = false;
            }
        }

        /// <summary>
        /// The one-second timeout gives this process time to release the mutex and exit before the
        /// new instance calls WaitOne(0); if the mutex is still held then, the new instance shows
        /// the already-running notice.
        /// </summary>
        public static void RestartApplicationGracefully()
        {
            // If cmd.exe cannot be started, Application.Restart is used instead, and either path
            // still reaches the release and exit below.
            try
            {
                // Spawn a helper that waits briefly then launches a fresh instance
                string exePath = Application.ExecutablePath;
                var psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = $"/C timeout /T 1 /NOBREAK > NUL & start \"\" \"{exePath}\"",
                    CreateNoWindow = true,
                    UseShellExecute = false
                };
                Process.Start(psi);
            }
            catch
            {
                // Fallback
                Application.Restart();
            }

            ReleaseMutexIfOwned();
            Application.Exit();
            // Environment.Exit ends the process even if the message loop or other threads would
            // keep it running after Application.Exit.
            Environment.Exit(0);
        }
    }
}
