/*
 * Reads a location type's description, RefID and GUID from an XML element. It falls back to an
 * empty string for a null element or any missing child, so none of these properties is null after
 * construction.
 */
using System.Xml.Linq;

namespace PelsaRo.Emis.Classes
{
    /// <summary>
    /// A class for Location types
    /// </summary>
    public class LocationType
    {
        public string LocationTypeDescription { get; set; } = string.Empty;
        public string LocationTypeRefID { get; set; } = string.Empty;
        public string LocationTypeGUID { get; set; } = string.Empty;

        public LocationType(XElement locationType)
        {
            LocationTypeDescription = locationType?.Element("Description")?.Value ?? string.Empty;
            LocationTypeRefID = locationType?.Element("RefID")?.Value ?? string.Empty;
            LocationTypeGUID = locationType?.Element("GUID")?.Value ?? string.Empty;
        }
    }
}
