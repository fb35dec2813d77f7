/*
 * Builds a GP user from eight strings, copying each one unchanged into the same-named property it
 * inherits from GP, with no checking or defaults.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using PelsaRo.Utilities.Classes;
using PelsaRo.Utilities.Security;

namespace PelsaRo.Semble.Classes
{
    /// <summary>
    /// Maps the GP fields through one-to-one.
    /// </summary>
    public class Semble_GPUser : GP
    {
        /// <summary>
        /// All eight parameters are strings, so callers must pass them in this exact order.
        /// </summary>
        public Semble_GPUser(string Title, string FullName, string Username, string Gender, string Role, string NationalID, string PersonRefID, string PersonGUID)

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
