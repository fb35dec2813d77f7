using PelsaRo.Utilities.Classes;

namespace PelsaRo.Test.Classes
{
    /// <summary>
    /// Maps positional arguments onto GP properties; the last two fill PersonRefID and
    /// PersonGUID.
    /// </summary>
    public class Test_GPUser : GP
    {
        /// <summary>
        /// Empty strings pass through unchanged, so test users can have a blank username, gender or
        /// national ID.
        /// </summary>
        public Test_GPUser(string Title, string FullName,
                      string Username, string Gender, string Role, 
                      string NationalID, string PersonRefID, string PersonGUID)
        {
            this.Title = Title;
            this.FullName = FullName;
            this.Username = Username;
            this.Gender = Gender;
            this.Role = Role;
            this.NationalID = NationalID;
            this.PersonRefID = PersonRefID;
            this.PersonGUID = PersonGUID;
        }
    } 
}
