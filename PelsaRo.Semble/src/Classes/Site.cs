/*
 * Holds a site's name, code, contact details, address and location identifiers as settable
 * properties for the ISite interface. The constructor assigns nothing, so every property starts
 * null until a caller sets it, the non-nullable strings included.
 */
using PelsaRo.Interface;
using PelsaRo.Utilities.Classes;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PelsaRo.Semble.Classes
{
    public class Site : ISite
    {
        public string? Name { get; set; }
        public string? ODS { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public IAddress? Address { get; set; }
        public string LocationName { get; set; }
        public string LocationRefID { get; set; }
        public string LocationGUID { get; set; }
        public string LocationTypeDescription { get; set; }
        public string LocationTypeRefID { get; set; }
        public string LocationTypeGUID { get; set; }

        public Site()
        {
        }
    }
}
