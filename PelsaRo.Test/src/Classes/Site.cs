/*
 * Supplies a fixed sample practice site that implements ISite, with its postal address built from
 * the test Address class.
 */
using PelsaRo.Interface;

namespace PelsaRo.Test.Classes
{
    public class Site : ISite
    {
        public string Name { get; set; }
        public string ODS { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public IAddress? Address { get; set; }
        public string LocationName { get; set; }
        public string LocationRefID { get; set; }
        public string LocationGUID { get; set; }
        public string LocationTypeDescription { get; set; }
        public string LocationTypeRefID { get; set; }
        public string LocationTypeGUID { get; set; }
        /// <summary>
        /// Only Name, ODS, Phone and Address are set, so Email and every Location property stay
        /// null.
        /// </summary>
        public Site()
        {
            Name = "Sample Practice Site";
            ODS = "A1B2C";
            Phone = "";
            // The arguments follow the Address constructor order: flat, street, village, town,
            // county, postcode. The flat part is left empty.
            Address = new Address("",
                                  "Example Practice Ltd",
                                  "Sample Lane",
                                  "Exampleton",
                                  "Samplecounty",
                                  "ZZ9 9ZZ");
        }
    }
}
