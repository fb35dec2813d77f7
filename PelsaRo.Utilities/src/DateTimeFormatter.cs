/*
 * Extension methods that render a DateTime with fixed custom patterns, all passed through Format
 * to DateTime.ToString, so day and month names follow the current culture.
 */
namespace PelsaRo.Utilities
{
	public static class DateTimeFormatter
	{
		private struct Formats
		{
			/// <summary>
			/// K appends the offset for local values, Z for UTC values, and nothing for values of
			/// unspecified Kind.
			/// </summary>
			public const string ISO = "yyyy-MM-ddTHH:mm:ssK";
			public const string Full = "yyy-MM-dd HH:mm:ss";
			public const string ShortDate = "yyyy-MM-dd";
			public const string LongDate = "dddd dd MMMM yyyy";
			public const string Time = "HH:mm";
		}

		public static string Format(this DateTime dateTime, string format = "yyy-MM-dd HH:mm:ss")
		{
			return dateTime.ToString(format);
		}
		public static string FormatISO(this DateTime dateTime)
		{
			return Format(dateTime, Formats.ISO);
		}
		public static string FormatFull(this DateTime dateTime)
		{
			return Format(dateTime, Formats.Full);
		}

		public static string FormatShortDate(this DateTime dateTime)
		{
			return Format(dateTime, Formats.ShortDate);
		}
		public static string FormatLongDate(this DateTime dateTime)
		{
			return Format(dateTime, Formats.LongDate);
		}
		public static string FormatTime(this DateTime dateTime)
		{
			return Format(dateTime, Formats.Time);
		}
	}
}
