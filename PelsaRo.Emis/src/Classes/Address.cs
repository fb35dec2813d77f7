/*
 * Holds a postal address as six settable strings behind IAddress. The six-argument constructor
 * copies its arguments in order: flat or building name, number and street, village, town, county,
 * postcode. The parameterless constructor fills a fixed, non-empty default instead. A caller that
 * wants a blank address must pass six empty strings, as Site does.
 */
using PelsaRo.Interface;

namespace PelsaRo.Emis.Classes
{
    public class Address : IAddress
    {

        public string FlatNumOrBuildingName { get; set; }
        public string NumberAndStreet { get; set; }
        public string Village { get; set; }
        public string Town { get; set; }
        public string County { get; set; }
        public string Postcode { get; set; }

        public Address(string Flat, string Street, string Village, string Town, string County, string Postcode)
        {
            FlatNumOrBuildingName = Flat;
            NumberAndStreet = Street;
            this.Village = Village;
            this.Town = Town;
            this.County = County;
            this.Postcode = Postcode;
        }

        public Address()
        {
            FlatNumOrBuildingName = "";
            NumberAndStreet = "2 Trevelyan Square";
            Village = "";
            Town = "Leeds";
            County = "West Yorkshire";
            Postcode = "LS1 6AE";

        }
    }
}
