/*
 * Reads a location's name, RefID and GUID from an XML element. A null element or any missing child
 * leaves that property as an empty string rather than null, through the ?? fallbacks.
 */
using System.Xml.Linq;

namespace PelsaRo.Emis.Classes
{
    /// <summary>
    /// A class for Locations
    /// </summary>
    public class Location
    {
        public string LocationName { get; set; } = string.Empty;
        public string LocationRefID { get; set; } = string.Empty;
        public string LocationGUID { get; set; } = string.Empty;

        public Location(XElement location)
        {
            LocationName = location?.Element("LocationName")?.Value ?? string.Empty;
            LocationRefID = location?.Element("RefID")?.Value ?? string.Empty;
            LocationGUID = location?.Element("GUID")?.Value ?? string.Empty;
        }
    }
}
