/*
 * Builds an address from an XML element by reading its named child elements. A null element or a
 * missing child leaves the matching property null, apart from the street line.
 */
using PelsaRo.Interface;

using System.Xml.Linq;

namespace PelsaRo.TPP
{
    public class Address : IAddress
    {
        public string FlatNumOrBuildingName { get ; set; }
        public string NumberAndStreet { get ; set; }
        public string Village { get ; set; }
        public string Town { get ; set; }
        public string County { get ; set; }
        public string Postcode { get ; set; }
        public Address(XElement address)
        {
            // Concatenation treats null as empty, so with no house number and no road this yields
            // a single space rather than null.
            this.NumberAndStreet = address?.Element("HouseNumber")?.Value + " " + address?.Element("Road")?.Value;
            this.Town = address?.Element("Town")?.Value;
            this.County = address?.Element("County")?.Value;
            this.Postcode = address?.Element("Postcode")?.Value;
        }
    }
}
