/*
 * Static logging wrapper whose Write forwards to the shared Logger and does nothing until Logger
 * is set. Exceptions from the logger are caught and raised through OnLogException with a null
 * sender.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

namespace PelsaRo.Utilities
{
	public class Log
	{
		public class LogEventArgs : EventArgs
		{
			public Exception Exception { get; set; }
		}

		public static ILogger? Logger { get; set; }

		public static event EventHandler OnLogException;

		public static string cleanWhiteSpace(string message)
		{
			// Clean up white space
			message = message.Replace("\r\r", "\r");
			message = message.Replace("\r\n", "\r");
			message = message.Replace("\n\r", "\r");
			// Breaks are reduced to \r first so each gets one tab after it: "a\r\nb" becomes
			// "a\r\tb".
			message = message.Replace("\r", "\r\t");
			return message;
		}

		public static void Write(
			LogLevel logLevel,
			string message,
			[CallerLineNumber] int lineNumber = 0,
			[CallerMemberName] string? callerFunction = null,
			[CallerFilePath] string? callerFile = null)
		{

			try
			{
				if(Logger == null) { return; }
				// Caller line, file and member come from the compiler at each call site and are
				// appended only when Trace is enabled.
				if(Logger.IsEnabled(LogLevel.Trace))
				{
					Logger.Log(logLevel, message + "\r\t[Line: " + lineNumber + "   File: " + callerFile + "   Function: " + callerFunction + "]");
				}
                else
                {
                    Logger.Log(logLevel, message);
                }
                
			}
			catch(Exception e)
			{
				OnLogException?.Invoke(null, new LogEventArgs() { Exception = e });
			}

		}

	}
}
