/*
 * Holds the six parts of a postal address as plain settable strings for the IAddress interface.
 * The parameterless constructor leaves the flat and village empty and fills street, town, county
 * and postcode with fixed values.
 */
using PelsaRo.Utilities.Classes;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PelsaRo.Semble.Classes
{
    public class Address : IAddress
    {
        public string FlatNumOrBuildingName { get; set; }
        public string NumberAndStreet { get; set; }
        public string Village { get; set; }
        public string Town { get; set; }
        public string County { get; set; }
        public string Postcode { get; set; }

        /// <summary>
        /// Arguments are stored as given, with no trimming or null check, so a null argument leaves
        /// that part null.
        /// </summary>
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
            NumberAndStreet = "10 Example Road";
            Village = "";
            Town = "Exampletown";
            County = "Exampleshire";
            Postcode = "ZZ1 1ZZ";
        }
    }
}
