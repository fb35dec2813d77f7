/*
 * Base64 round trip for strings through UTF-8 bytes; Base64Decode throws FormatException on
 * invalid Base64.
 */
namespace PelsaRo.Utilities
{
	public static class Extensions
	{
		public static string Base64Encode(this string input)
		{
			var toBytes = System.Text.Encoding.UTF8.GetBytes(input);
			return Convert.ToBase64String(toBytes);
		}
		public static string Base64Decode(this string input)
		{
			var toBytes = Convert.FromBase64String(input);

			return System.Text.Encoding.UTF8.GetString(toBytes);
		}
	}
}
