/*
 * Maps a patient XML element onto Pt. The first name comes from CallingName and the
 * clinical-system id from DBID, and any missing element gives null.
 */
using PelsaRo.Utilities.Classes;
using System;
using System.Xml.Linq;

namespace PelsaRo.Emis.Classes
{
    public class PtUser : Pt
    {
        public PtUser(XElement xmlUsers) {
            Title = xmlUsers?.Element("Title")?.Value;
            FirstName = xmlUsers?.Element("CallingName")?.Value;
            LastName = xmlUsers?.Element("FamilyName")?.Value;
            Sex = xmlUsers?.Element("Sex")?.Value;
            // DateOfBirth is assigned only when the text parses under the current culture;
            // otherwise it keeps the value Pt gives it.
            if (DateTime.TryParse(xmlUsers?.Element("DateOfBirth")?.Value, out DateTime dob))
            { DateOfBirth = dob; }
            EmailAddress = xmlUsers?.Element("Email")?.Value;
            Mobile = xmlUsers?.Element("Mobile")?.Value;
            NhsNumber = xmlUsers?.Element("NhsNumber")?.Value;
            ClinicalSystemId = xmlUsers?.Element("DBID")?.Value;
        }
    }
}
