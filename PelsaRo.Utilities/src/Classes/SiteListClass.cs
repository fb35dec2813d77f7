/*
 * Plain record of a location: its name, reference id and GUID, plus the same three fields for its
 * type.
 */
namespace PelsaRo.Utilities.Classes
{
    public class SiteListClass
    {        
        public string LocationName { get; set; }
        public string LocationRefID { get; set; }
        public string LocationGUID { get; set; }
        public string LocationTypeDescription { get; set; }
        public string LocationTypeRefID { get; set; }
        public string LocationTypeGUID { get; set; }
    }
}
