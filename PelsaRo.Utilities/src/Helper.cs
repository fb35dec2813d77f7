/*
 * Name and date comparison helpers: names match when the first given-name word and the whole
 * surname agree after uppercasing, removing accents, collapsing spaces and dropping punctuation
 * other than hyphens and apostrophes.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace PelsaRo.Utilities
{

	public static class Helper
	{
		/// <summary>
		/// Example: "José María", "O'Néill" against "jose", "O'NEILL" gives JOSE and O'NEILL on
		/// both sides, so true; two blank names also match.
		/// </summary>
		public static bool NamesMatchIgnoringMiddle(string aFirst, string aLast, string bFirst, string bLast)
		{
			string fA = FirstToken(aFirst);
			string fB = FirstToken(bFirst);

			string nfA = NormalizeName(fA);
			string nlA = NormalizeName(aLast);
			string nfB = NormalizeName(fB);
			string nlB = NormalizeName(bLast);

			return nfA == nfB && nlA == nlB;
		}

		public static string FirstToken(string s)
		{
			if( string.IsNullOrWhiteSpace(s) )
				return "";
			return Regex.Split(s.Trim(), @"\s+")[0];
		}

		public static string NormalizeName(string s)
		{
			if( string.IsNullOrWhiteSpace(s) )
				return "";
			string t = RemoveDiacritics(s.Trim().ToUpperInvariant());
			t = Regex.Replace(t, @"\s+", " ");
			t = Regex.Replace(t, @"[^\p{L}\p{N}\s\-']", "");
			return t;
		}

		public static string RemoveDiacritics(string text)
		{
			// FormD splits é into e plus a combining mark; marks are dropped and the rest
			// recomposed with FormC.
			var normalized = text.Normalize(NormalizationForm.FormD);
			var sb = new StringBuilder(normalized.Length);
			foreach( var ch in normalized )
			{
				var uc = CharUnicodeInfo.GetUnicodeCategory(ch);
				if( uc != UnicodeCategory.NonSpacingMark )
					sb.Append(ch);
			}
			return sb.ToString().Normalize(NormalizationForm.FormC);
		}

		/// <summary>
		/// Compares calendar dates only, ignoring time and Kind.
		/// </summary>
		public static bool SafeDateEquals(DateTime a, DateTime b) => a.Date == b.Date;
	}

}
