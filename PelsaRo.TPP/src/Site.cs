/*
 * Builds a site from an XML element by reading its name, identifier and telephone from child
 * elements, and passes the Address child to the Address constructor.
 */
using PelsaRo.Interface;

using System.Xml.Linq;

namespace PelsaRo.TPP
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

        public Site(XElement site)
        {
            this.Name = site?.Element("Name")?.Value;
            // ODS takes its value from the ID element.
            this.ODS = site?.Element("ID")?.Value;
            this.Phone = site?.Element("Telephone")?.Value;
            // An Address is created even when the site or its Address child is null, so Address is
            // never null after construction.
            this.Address = new Address(site?.Element("Address"));
        }
    }
}
