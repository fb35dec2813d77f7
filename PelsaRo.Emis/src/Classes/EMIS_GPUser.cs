/*
 * Builds a GP from a user XML element by copying child element values, and the Security1
 * attribute, into the base class properties.
 */
using PelsaRo.Utilities.Classes;
using System.Xml.Linq;

namespace PelsaRo.Emis.Classes
{
    public class EMIS_GPUser : GP
    {
        public EMIS_GPUser(XElement xmlUsers) : base()
        {
            Title = xmlUsers?.Element("Title")?.Value;
            // A missing name reads as null, and string concatenation treats null as empty, so a
            // user with neither name gets a FullName of a single space.
            FullName = xmlUsers?.Element("FirstNames")?.Value + " " + xmlUsers?.Element("LastName")?.Value;
            Username = xmlUsers?.Attribute("Security1")?.Value;
            Gender = null;
            Role = xmlUsers?.Element("Category")?.Element("Description")?.Value;
            NationalID = xmlUsers?.Element("NationalCode")?.Value;
            PersonRefID = xmlUsers?.Element("RefID")?.Value;
            PersonGUID = xmlUsers?.Element("GUID")?.Value;
        }
    }
}
