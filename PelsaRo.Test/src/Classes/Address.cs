/*
 * Holds a six-part postal address for test data. The positional constructor fills every part, and
 * the parameterless one gives a fixed sample address.
 */
namespace PelsaRo.Test.Classes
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
        /// Flat goes to FlatNumOrBuildingName and Street to NumberAndStreet. The other parameters
        /// share their property names, so this. is needed to reach the properties.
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
        /// <summary>
        /// Unused parts get empty strings rather than null.
        /// </summary>
        public Address()
        {
            FlatNumOrBuildingName = "";
            NumberAndStreet = "1 Example Street";
            Village = "";
            Town = "Sampletown";
            County = "Examplecounty";
            Postcode = "AB1 2CD";

        }
    }
}
