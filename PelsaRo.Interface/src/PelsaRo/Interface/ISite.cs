/*
 * Declares a site's contact details and IAddress, plus its location and location type, each with a
 * name or description, reference ID and GUID.
 */
namespace PelsaRo.Interface;

public interface ISite
{
    string Name { get; set; }
    string ODS { get; set; }
    string Phone { get; set; }
    string Email { get; set; }
    IAddress Address { get; set; }

    string LocationName { get; set; }
    string LocationRefID { get; set; }
    string LocationGUID { get; set; }
    string LocationTypeDescription { get; set; }
    string LocationTypeRefID { get; set; }
    string LocationTypeGUID { get; set; }
}
