/*
 * Property bag implementing ISite that holds a site's contact details, address and location
 * identifiers. It has no behaviour; the manager fills it from a Cliniko business and leaves
 * Address unset.
 */
using PelsaRo.Interface;

namespace PelsaRo.Cliniko.Classes
{
    public class Site : ISite
    {
        public string Name { get; set; }
        public string ODS { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public IAddress Address { get; set; }
        public string LocationName { get; set; }
        public string LocationRefID { get; set; }
        public string LocationGUID { get; set; }
        public string LocationTypeDescription { get; set; }
        public string LocationTypeRefID { get; set; }
        public string LocationTypeGUID { get; set; }
    }
}
