/*
 * Declares a user's identity and role details, each a settable string property.
 */
namespace PelsaRo.Interface;

public interface IGPUser
{
    string Title { get; set; }
    string FullName { get; set; }
    string Username { get; set; }
    string Gender { get; set; }
    string Role { get; set; }
    string NationalID { get; set; }
}
