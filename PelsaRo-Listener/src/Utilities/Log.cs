/*
 * Static logging helper: callers set Logger, then Write forwards messages to it. When Trace is
 * enabled, Write adds the caller's line, file and member. Any exception while logging, including
 * one from an unset Logger, is reported through OnLogException instead of being thrown.
 */
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Utilities
{
    public class Log
    {
        public static event EventHandler OnLogException;

        #region Variables
        public static ILogger? Logger { get; set; }
        #endregion

        #region LogEventArgs

        public class LogEventArgs : EventArgs
        {
            public Exception Exception { get; set; }
        }
        #endregion

        #region Functions

        /// <summary>
        /// Collapses line-break pairs to one carriage return, then adds a tab after each. For
        /// example, "a\r\nb" becomes "a\rb" and then "a\r\tb". A lone newline is left as it is.
        /// </summary>
        public static string cleanWhiteSpace(string message)
        {
            message = message.Replace("\r\r", "\r");
            message = message.Replace("\r\n", "\r");
            message = message.Replace("\n\r", "\r");
            message = message.Replace("\r", "\r\t");

            return message;
        }


        //Logging routine - passes the message on to the configured logger
        public static void Write(LogLevel logLevel, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string callerFunction = null, [CallerFilePath] string callerFile = null)
        {
            try
            {
                // If Log output is set to Trace, tag on the file name, function name and line number
                if (Logger.IsEnabled(LogLevel.Trace))
                {
                    // The caller details are filled in at the call site by the Caller attributes,
                    // so callers pass only the level and the message.
                    Logger.Log(logLevel, message + "\r\t[Line: " + lineNumber + "   File: " + callerFile + "   Function: " + callerFunction);
                }
                else
                    Logger.Log(logLevel, message);

            }
            catch (Exception ex)
            {
                OnLogException?.Invoke(null!, new LogEventArgs { Exception = ex });
            }
        }



        #endregion
    }

}
