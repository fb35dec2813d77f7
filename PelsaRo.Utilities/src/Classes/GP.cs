/*
 * Plain data holder for a GP's identity and account details, with no behaviour.
 */
namespace PelsaRo.Utilities.Classes
{
	public class GP
	{
		public string Title { get; set; }
		public string FullName { get; set; }
		public string Username { get; set; }
		public string Gender { get; set; }
		public string Role { get; set; }
		public string NationalID { get; set; }
		public string PersonRefID { get; set; }
		public string PersonGUID { get; set; }
	}
}
